/*
 * Runs against a live PC/SC service with a virtual reader and a card that Stub.Card starts. The
 * first test waits for the watcher's first look, puts the card in, reads it from the reader the
 * watcher reports, and compares the result with the sample file byte for byte. The second test
 * checks the message Pick gives when no card is in.
 */
using HgvCard.Core.Pcsc;
using Xunit;

namespace HgvCard.Tests;

/// <summary>Needs pcscd with the vsmartcard-vpcd reader; the card stand-in is started here.</summary>
public class CardReaderTests
{
    /// <summary>
    /// Polls up to 100 times, 100 ms apart, so about 10 seconds. It returns quietly on timeout and
    /// leaves the verdict to the assertions that follow.
    /// </summary>
    static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(100);
    }

    [Fact]
    public void A_card_going_in_is_seen_and_reads_as_the_sample()
    {
        using var watcher = new ReaderWatcher();
        var inserted = new TaskCompletionSource<string>();
        watcher.CardInserted += name => inserted.TrySetResult(name);
        var looked = new ManualResetEventSlim();
        watcher.Changed += _ => looked.Set();
        watcher.Start();
        // Waiting for the first Changed event makes the card started next count as inserted.
        looked.Wait(TimeSpan.FromSeconds(10));   // a card already in at the first look is not "inserted"
        using var card = Stub.Card();

        Assert.True(inserted.Task.Wait(TimeSpan.FromSeconds(10)), "no card seen");
        var progress = new List<double>();
        var file = CardReaders.Read(inserted.Task.Result, progress.Add);

        Assert.Equal(File.ReadAllBytes(Stub.Sample), file);
        // Read reports 0 before the first file and 1 after the last.
        Assert.Equal((0.0, 1.0), (progress.First(), progress.Last()));
    }

    [Fact]
    public void Pick_asks_for_the_card_when_none_is_in()
    {
        // Waits for any card from an earlier test to be gone before listing the readers.
        WaitFor(() => CardReaders.List().All(s => !s.HasCard));
        var slots = CardReaders.List();

        Assert.Contains(slots, s => s.ShortName == "Virtual PCD");
        var error = Assert.Throws<CardReadException>(() => CardReaders.Pick(slots));
        Assert.Equal("Put your driver card in the reader.", error.Message);
    }
}
