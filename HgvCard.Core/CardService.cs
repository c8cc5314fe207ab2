/*
 * Stores each card file that is read and sends it to the account, or keeps it in the outbox until
 * it can be sent.
 */
using HgvCard.Core.Storage;
using HgvCard.Core.Sync;

namespace HgvCard.Core;

/// <summary>
/// The outcome of the send step in CardService.StoreAsync. The card file is saved to the cards
/// folder before this is decided, whichever value results.
/// </summary>
public enum UploadState
{
    Sent,
    AlreadySent,
    Queued,
    /// <summary>Sending is off: the file is only kept on this PC.</summary>
    Kept,
}

public sealed class ReadResult
{
    /// <summary>
    /// Bundles where the card file was saved, what happened to the upload, an optional message for
    /// the user, and the parsed card. StoreAsync sets the message only for Queued.
    /// </summary>
    public ReadResult(string path, UploadState upload, string? uploadMessage, DriverCard card) =>
        (Path, Upload, UploadMessage, Card) = (path, upload, uploadMessage, card);

    public string Path { get; }
    public UploadState Upload { get; }
    public string? UploadMessage { get; }
    public DriverCard Card { get; }
}

/// <summary>
/// CardService calls the api factory each time it sends, so it gets a client for the server and
/// token current at that moment. signedIn is checked before any request is made.
/// </summary>
public sealed class CardService
{
    readonly CardLibrary library;
    readonly Func<HgvApi> api;
    readonly Func<bool> signedIn;

    public CardService(CardLibrary library, Func<HgvApi> api, Func<bool> signedIn) =>
        (this.library, this.api, this.signedIn) = (library, api, signedIn);

    public async Task<ReadResult> StoreAsync(byte[] card, bool upload, DateTime readAt)
    {
        var parsed = DriverCard.Parse(card);
        // Spaces and characters not allowed in file names become underscores. For example, a
        // holder named "A B" gives "A_B" in the name.
        var name = $"C_{readAt:yyyyMMdd_HHmm}_{parsed.FullName}_{parsed.CardNumber}.DDD";
        foreach (var c in Path.GetInvalidFileNameChars().Append(' '))
            name = name.Replace(c, '_');
        // The file is saved before any upload is tried, so it stays on disk even if sending fails
        // or is turned off.
        var path = library.Save(name, card);

        if (!upload)
            return new ReadResult(path, UploadState.Kept, null, parsed);
        // When the user is not signed in, the file goes straight to the outbox and the server is
        // never contacted.
        if (!signedIn())
        {
            library.Queue(path);
            return new ReadResult(path, UploadState.Queued, "Sign in to send it.", parsed);
        }
        try
        {
            // UploadCardAsync returns true for a 201 Created answer, which gives Sent. Any other
            // success answer gives AlreadySent.
            var isNew = await api().UploadCardAsync(Path.GetFileName(path), card);
            return new ReadResult(path, isNew ? UploadState.Sent : UploadState.AlreadySent, null, parsed);
        }
        catch (Exception e) when (e is OfflineException or ServerException or NotSignedInException)
        {
            library.Queue(path);
            return new ReadResult(path, UploadState.Queued, e.Message, parsed);
        }
    }

    /// <summary>Sends the outbox in order; the first error stops it and is returned.</summary>
    public async Task<(int sent, Exception? error)> FlushAsync()
    {
        int sent = 0;
        // Each file is removed only after its upload returns. An error therefore leaves that file
        // and every later one in the outbox for the next flush. Only the outbox copy is deleted,
        // because Queue copies the file and the original stays in the cards folder.
        foreach (var path in library.Outbox())
        {
            try
            {
                await api().UploadCardAsync(Path.GetFileName(path), File.ReadAllBytes(path));
            }
            catch (Exception e)
            {
                return (sent, e);
            }
            library.Remove(path);
            sent++;
        }
        return (sent, null);
    }
}
