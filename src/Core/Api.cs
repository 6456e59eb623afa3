using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace PribeVo.Core;

/// <summary>
/// Talks to the publisher's website. Every call answers with its result type;
/// a failure is a result with Ok false and a message a player can read, never a throw.
/// </summary>
public static class Api
{
    /// <summary>The publisher's API, unless the TELTATRA_API environment variable names another.</summary>
    public static string Base { get; set; } =
        Environment.GetEnvironmentVariable("TELTATRA_API") is { Length: > 0 } other ? other.TrimEnd('/') + "/" : "https://downloads.example/v1/";

    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Token;

    /// <summary>Raised when the website turns the token away (401); Token is cleared first.</summary>
    public static event Action SessionExpired;

    /// <summary>A request that carries the session token, when there is one.</summary>
    public static HttpRequestMessage Request(HttpMethod method, string url)
    {
        var req = new HttpRequestMessage(method, url);
        if (!string.IsNullOrEmpty(Token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        return req;
    }

    public static string DownloadUrl(string slug, string kind)
        => Base + "download.php?game=" + Uri.EscapeDataString(slug) + "&file=" + Uri.EscapeDataString(kind);

    public static Task<LoginResult> Login(string login, string password)
        => Send<LoginResult>(HttpMethod.Post, "login.php", new { login, password });

    public static Task<MeResult> Me() => Send<MeResult>(HttpMethod.Get, "me.php");
    public static Task<ApiResult> Logout() => Send<ApiResult>(HttpMethod.Post, "logout.php");
    public static Task<LibraryResult> Library() => Send<LibraryResult>(HttpMethod.Get, "library.php");
    public static Task<StoreResult> Store() => Send<StoreResult>(HttpMethod.Get, "store.php");
    public static Task<NewsResult> News() => Send<NewsResult>(HttpMethod.Get, "news.php");
    public static Task<SyncResult> Sync() => Send<SyncResult>(HttpMethod.Get, "sync.php");

    public static Task<PlayResult> PlayPass(string slug)
        => Send<PlayResult>(HttpMethod.Post, "play.php?game=" + Uri.EscapeDataString(slug));

    public static Task<HashResult> FileHash(string slug, string kind)
        => Send<HashResult>(HttpMethod.Get, "hash.php?game=" + Uri.EscapeDataString(slug) + "&file=" + Uri.EscapeDataString(kind));

    static async Task<T> Send<T>(HttpMethod method, string path, object body = null) where T : ApiResult, new()
    {
        // Built before the first await, so a sign-out right after the call still sends the token.
        var req = Request(method, Base + path);
        if (body != null) req.Content = JsonContent.Create(body, options: Json);
        try
        {
            using var res = await Http.SendAsync(req);
            if (res.StatusCode == HttpStatusCode.Unauthorized)
            {
                Token = null;
                SessionExpired?.Invoke();
                return new T { Message = "Your session has ended. Please sign in again." };
            }
            string text = await res.Content.ReadAsStringAsync();
            T r = null;
            try { r = JsonSerializer.Deserialize<T>(text, Json); } catch (JsonException) { }
            if (r == null) return new T { Message = "The TELTATRA Games servers sent a reply the launcher can't read (" + (int)res.StatusCode + ")." };
            if (!res.IsSuccessStatusCode) r.Ok = false;
            if (!r.Ok && string.IsNullOrEmpty(r.Message)) r.Message = "The TELTATRA Games servers couldn't do that (" + (int)res.StatusCode + ").";
            return r;
        }
        catch (Exception e)
        {
            Log.Write("api " + path + ": " + e.Message);
            return new T { Message = "Couldn't reach the TELTATRA Games servers. Check your internet connection and try again." };
        }
    }
}
