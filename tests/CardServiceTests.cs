/*
 * Runs CardService with a CardLibrary in temporary folders and, where a server is needed, HgvApi
 * against the sync server that Stub starts. Each test follows one path: kept, sent then already
 * sent, queued while signed out and flushed after sign-in, queued while offline, and a flush
 * stopped by a refused token.
 */
using HgvCard.Core;
using HgvCard.Core.Storage;
using HgvCard.Core.Sync;
using Xunit;

namespace HgvCard.Tests;

/// <summary>CardService as ReaderApp joins it: the real library, and HgvApi on the sync stand-in.</summary>
public class CardServiceTests
{
    static readonly byte[] sample = File.ReadAllBytes(Stub.Sample);
    static readonly DateTime readAt = new(2026, 12, 24, 9, 30, 0);

    /// <summary>
    /// Signs in through the email flow. This relies on the test server returning the code from
    /// StartEmailAsync.
    /// </summary>
    static async Task<string> SignInAsync(string server)
    {
        var api = new HgvApi(server, () => null);
        var code = await api.StartEmailAsync("jane@example.test");
        return (await api.VerifyEmailAsync("jane@example.test", code!, "Jane")).Token;
    }

    [Fact]
    public async Task With_upload_off_the_file_is_only_kept()
    {
        using var temp = new TempFolders();
        var library = new CardLibrary(temp.Folders);
        // The api factory throws when called, so the test also proves that no send is tried when
        // upload is off.
        var service = new CardService(library, () => throw new InvalidOperationException("no sending"), () => true);

        var result = await service.StoreAsync(sample, upload: false, readAt);

        Assert.Equal(UploadState.Kept, result.Upload);
        // The expected name shows the read time in yyyyMMdd_HHmm and the space in the holder's
        // name turned into an underscore.
        Assert.Equal(Path.Combine(library.CardsFolder, "C_20261224_0930_Jane_Example_DB12345678901000.DDD"), result.Path);
        Assert.Equal(sample, File.ReadAllBytes(result.Path));
        Assert.Empty(library.Outbox());
    }

    [Fact]
    public async Task Signed_in_it_is_sent_and_a_second_time_the_server_has_it()
    {
        using var server = Stub.SyncServer(out var address);
        using var temp = new TempFolders();
        var token = await SignInAsync(address);
        var service = new CardService(new CardLibrary(temp.Folders), () => new HgvApi(address, () => token), () => true);

        Assert.Equal(UploadState.Sent, (await service.StoreAsync(sample, true, readAt)).Upload);
        // The second read, a minute later, is saved under a new file name with the same bytes. The
        // server answers it as AlreadySent.
        Assert.Equal(UploadState.AlreadySent, (await service.StoreAsync(sample, true, readAt.AddMinutes(1))).Upload);
    }

    [Fact]
    public async Task Signed_out_it_waits_in_the_outbox_and_goes_out_after_sign_in()
    {
        using var server = Stub.SyncServer(out var address);
        using var temp = new TempFolders();
        string? token = null;
        var library = new CardLibrary(temp.Folders);
        // signedIn follows the token variable, so the first store queues the file without sending
        // a request.
        var service = new CardService(library, () => new HgvApi(address, () => token), () => token is not null);

        var result = await service.StoreAsync(sample, true, readAt);
        Assert.Equal(UploadState.Queued, result.Upload);
        Assert.NotNull(result.UploadMessage);
        Assert.Single(library.Outbox());

        token = await SignInAsync(address);
        // The flush sends the one queued file and removes it from the outbox. The copy in the
        // cards folder stays, as the next checks confirm.
        Assert.Equal((1, (Exception?)null), await service.FlushAsync());
        Assert.Empty(library.Outbox());
        Assert.True(File.Exists(result.Path));
    }

    [Fact]
    public async Task Offline_it_is_queued_with_the_reason()
    {
        using var temp = new TempFolders();
        var library = new CardLibrary(temp.Folders);
        // Nothing listens on the free port, so the connection fails and the file is queued with
        // the offline message.
        var address = $"http://127.0.0.1:{Stub.FreePort()}";
        var service = new CardService(library, () => new HgvApi(address, () => "token"), () => true);

        var result = await service.StoreAsync(sample, true, readAt);

        Assert.Equal(UploadState.Queued, result.Upload);
        Assert.Contains("can't be reached", result.UploadMessage);
        Assert.Single(library.Outbox());
    }

    [Fact]
    public async Task Flush_stops_at_a_refused_token_and_keeps_the_files()
    {
        using var server = Stub.SyncServer(out var address);
        using var temp = new TempFolders();
        var library = new CardLibrary(temp.Folders);
        // signedIn returns false, so both stores queue their file without a request. The two files
        // differ by the minute in their names. The flush then sends the refused token, stops at
        // the first 401 with 0 sent, and leaves both files in the outbox.
        var service = new CardService(library, () => new HgvApi(address, () => "refused"), () => false);
        await service.StoreAsync(sample, true, readAt);
        await service.StoreAsync(sample, true, readAt.AddMinutes(1));

        var (sent, error) = await service.FlushAsync();

        Assert.Equal(0, sent);
        Assert.IsType<NotSignedInException>(error);
        Assert.Equal(2, library.Outbox().Count);
    }
}
