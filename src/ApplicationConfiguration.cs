/*
 * Sets process-wide Windows Forms display options, which must run before the first window is
 * created.
 */
namespace HgvCardReader;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // Per-monitor DPI awareness (V2) is declared in app.manifest, as .NET Framework 4.8 has no call for it.
    }
}
