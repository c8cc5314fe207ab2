/*
 * Entry point that allows one running copy per session: a later launch signals the named event so
 * the running copy can show itself, then exits. The mutex is held until Main returns.
 */
using System.Threading;
using HgvCard.Core;

namespace HgvCardReader;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // One copy only. Launch at sign-in brings it to the front instead of starting a second.
        using var mutex = new Mutex(true, @"Local\HGVCardReader.Single", out bool first);
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\HGVCardReader.Show");

        if (!first)
        {
            show.Set();
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new ReaderApp(args.Contains("--background"), show));
    }
}
