/*
 * The sync server's HTTP API: email sign-in, the session, and card file upload. Every request
 * carries the stored token; no answer throws OfflineException, 401 NotSignedInException and any
 * other error answer ServerException with the server's message.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HgvCard.Core.Sync;

/// <summary>
/// The signed-in account, as the server reports it by email.
/// </summary>
public sealed class Account
{
    public Account(string email) => Email = email;

    public string Email { get; }
}

public sealed class OfflineException : Exception
{
    public OfflineException(string message, Exception inner) : base(message, inner) { }
}

public sealed class ServerException : Exception
{
    public ServerException(string message) : base(message) { }
}

public sealed class NotSignedInException : Exception
{
    public NotSignedInException(string message) : base(message) { }
}

/// <summary>
/// An http address passes only when its host is a loopback address. A relative address, or any
/// other scheme, fails.
/// </summary>
public static class ServerAddress
{
    /// <summary>An https address, or http only to this machine.</summary>
    public static bool IsAllowed(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
}

public sealed class HgvApi
{
    /// <summary>
    /// One client is shared by all instances. A request that passes the 30-second timeout raises
    /// TaskCanceledException, which SendAsync reports as offline.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    readonly string server;
    readonly Func<string?> token;

    /// <summary>
    /// A trailing slash is trimmed so that joining it with paths that start with "/" does not
    /// double the slash.
    /// </summary>
    public HgvApi(string server, Func<string?> token) => (this.server, this.token) = (server.TrimEnd('/'), token);

    /// <summary>Asks for a code by email; a test server sends the code back, and it is returned.</summary>
    public async Task<string?> StartEmailAsync(string email) =>
        (string?)(await SendAsync(HttpMethod.Post, "/v1/auth/email/start", Json(new { email }))).Body["code"];

    public async Task<(string Token, Account Account)> VerifyEmailAsync(string email, string code, string name)
    {
        var body = (await SendAsync(HttpMethod.Post, "/v1/auth/email/verify", Json(new { email, code, name }))).Body;
        // Reads the token and the account email from the verify answer.
        return ((string)body["token"]!, new Account((string)body["account"]!["email"]!));
    }

    public async Task<Account> MeAsync() =>
        new((string)(await SendAsync(HttpMethod.Get, "/v1/me", null)).Body["email"]!);

    public Task SignOutAsync() => SendAsync(HttpMethod.Post, "/v1/auth/sign-out", null);

    /// <summary>True when the server took a new file, false when it had it already.</summary>
    public async Task<bool> UploadCardAsync(string fileName, byte[] card)
    {
        var content = new ByteArrayContent(card);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // Errors have already thrown inside SendAsync, so only the choice between 201 and another
        // success code is left here.
        return (await SendAsync(HttpMethod.Post, "/v1/cards", content, fileName)).Status == HttpStatusCode.Created;
    }

    static StringContent Json(object value) =>
        new(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");

    /// <summary>
    /// The token is read on each request, so a sign-in or sign-out takes effect on the next call
    /// with no new instance.
    /// </summary>
    async Task<(HttpStatusCode Status, JObject Body)> SendAsync(HttpMethod method, string path, HttpContent? content, string? fileName = null)
    {
        using var request = new HttpRequestMessage(method, server + path) { Content = content };
        if (token() is string t)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", t);
        if (fileName is not null)
            request.Headers.Add("X-File-Name", fileName);

        HttpResponseMessage response;
        string text;
        try
        {
            response = await http.SendAsync(request);
            text = await response.Content.ReadAsStringAsync();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Both a failed connection and a timeout count as offline. Callers such as
            // CardService.StoreAsync queue the file when this is thrown.
            throw new OfflineException("The sync server can't be reached. The card file waits on this PC.", e);
        }
        using (response)
        {
            JObject body;
            // An empty or non-JSON body becomes an empty object. The status checks still run, and
            // their messages fall back to the generic text.
            try { body = text.Trim().Length == 0 ? new JObject() : JObject.Parse(text); }
            catch (JsonException) { body = new JObject(); }
            var error = (string?)body["error"];
            // The 401 check comes before the general success check, so it raises
            // NotSignedInException rather than ServerException.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new NotSignedInException(error ?? "Please sign in again.");
            if (!response.IsSuccessStatusCode)
                throw new ServerException(error ?? $"The sync server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
            return (response.StatusCode, body);
        }
    }
}
