/*
 * Runs HgvApi against the Python sync server script on a new loopback port for each test, and
 * checks ServerAddress without a server. The client gets its token through a callback. That lets
 * the first test sign in, store the returned token in a captured local, and have later calls send
 * it. The tests cover email-code sign-in, sign-out ending the session, a wrong code being refused,
 * a server error message reaching the exception, and which server addresses are accepted.
 */
using HgvCard.Core.Sync;
using Xunit;

namespace HgvCard.Tests;

public class SyncTests
{
    [Fact]
    public async Task Email_sign_in_gives_a_session_that_sign_out_ends()
    {
        using var server = Stub.SyncServer(out var address);
        string? token = null;
        // The lambda captures the variable, not its current null, so assigning token below changes
        // what later calls use.
        var api = new HgvApi(address, () => token);

        // The script returns the code in its reply, and the test passes it straight to
        // verification.
        var code = await api.StartEmailAsync("jane@example.test");
        var (newToken, account) = await api.VerifyEmailAsync("jane@example.test", code!, "Jane");
        token = newToken;
        Assert.Equal("jane@example.test", account.Email);
        Assert.Equal("jane@example.test", (await api.MeAsync()).Email);

        await api.SignOutAsync();
        // The callback still returns the old token, so this passes only if the server ended that
        // session.
        await Assert.ThrowsAsync<NotSignedInException>(() => api.MeAsync());
    }

    [Fact]
    public async Task A_wrong_code_is_refused_and_a_server_error_carries_its_message()
    {
        using var server = Stub.SyncServer(out var address);
        var api = new HgvApi(address, () => null);
        var code = await api.StartEmailAsync("jane@example.test");

        await Assert.ThrowsAsync<NotSignedInException>(() =>
            api.VerifyEmailAsync("jane@example.test", code == "000000" ? "111111" : "000000", "Jane"));
        var error = await Assert.ThrowsAsync<ServerException>(() => api.StartEmailAsync("no-at-sign"));
        Assert.Equal("That is not an email address.", error.Message);
    }

    [Fact]
    public void Only_https_or_http_to_this_machine_is_allowed()
    {
        Assert.True(ServerAddress.IsAllowed("https://sync.drivercard.example"));
        Assert.True(ServerAddress.IsAllowed("http://127.0.0.1:8080"));
        // Plain http to a host that is not this machine is refused, and so is a host with no
        // scheme.
        Assert.False(ServerAddress.IsAllowed("http://sync.drivercard.example"));
        Assert.False(ServerAddress.IsAllowed("sync.drivercard.example"));
    }
}
