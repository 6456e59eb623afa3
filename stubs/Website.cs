// Stand-in for the TELTATRA Games website that the launcher's Api talks to (downloads.example/v1/):
// sign-in, library, store, news, sync, play passes, file hashes, game downloads and the launcher's own
// update check (launcher.php). It serves them on 127.0.0.1 from data.json beside it, for tests and for
// trying the launcher where the real website can't be reached.
//   dotnet run --project stubs -- PORT [data.json]      then TELTATRA_API=http://127.0.0.1:PORT/
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PribeVo.Stubs;

public sealed class Website : IDisposable
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    readonly HttpListener listener = new();
    readonly string dataPath;
    readonly object gate = new();
    readonly Dictionary<string, string> tokens = new();   // token -> email, until logout
    JsonObject data = new();
    Dictionary<string, byte[]> setups = new();             // slug -> setup file
    string stamp = "";

    public string Url { get; }

    public Website(int port, string dataPath)
    {
        this.dataPath = Path.GetFullPath(dataPath);
        Url = $"http://127.0.0.1:{port}/";
        Fresh();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(Serve);
    }

    public static void Main(string[] args)
    {
        int port = 0;
        if (args.Length < 1 || !int.TryParse(args[0], out port))
        {
            Console.Error.WriteLine("usage: dotnet run --project stubs -- PORT [data.json]");
            Environment.Exit(2);
        }
        using var site = new Website(port, args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.json"));
        Console.WriteLine("TELTATRA website stand-in on " + site.Url + "  (set TELTATRA_API=" + site.Url + ")");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => listener.Close();

    /// <summary>Reads the data file again when it changed; the sync stamp is its hash.</summary>
    void Fresh()
    {
        byte[] bytes = File.ReadAllBytes(dataPath);
        string now = Convert.ToHexString(SHA256.HashData(bytes))[..16].ToLowerInvariant();
        if (now == stamp) return;
        data = JsonNode.Parse(bytes)!.AsObject();
        setups = Games().Where(g => g["setup"] != null).ToDictionary(g => (string)g["slug"]!, BuildSetup);
        stamp = now;
    }

    IEnumerable<JsonObject> Games() => data["games"]!.AsArray().Select(g => g!.AsObject());
    IEnumerable<JsonObject> Users() => data["users"]!.AsArray().Select(u => u!.AsObject());
    JsonObject Game(string slug) => Games().FirstOrDefault(g => (string)g["slug"] == slug);

    /// <summary>A placeholder setup program with a zip of the info entry and the game's files appended.</summary>
    byte[] BuildSetup(JsonObject game)
    {
        var setup = game["setup"]!;
        var output = new MemoryStream();
        output.Write(Encoding.ASCII.GetBytes("MZ placeholder setup program for " + game["name"] + "\r\n"));
        var zip = new MemoryStream();
        using (var arch = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            void Add(string name, string text)
            {
                using var w = new StreamWriter(arch.CreateEntry(name).Open());
                w.Write(text);
            }
            Add("setup.info", $"name={game["name"]}\nversion={game["version"]}\nexe={setup["exe"]}\nsite=https://publisher.example\ngame={game["slug"]}\n");
            foreach (var (name, text) in setup["files"]!.AsObject()) Add(name, (string)text!);
        }
        output.Write(zip.ToArray());
        return output.ToArray();
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            byte[] file;
            int from;
            int status;
            object reply;
            lock (gate)
            {
                Fresh();
                (status, reply, file, from) = Route(ctx.Request);
            }
            res.StatusCode = status;
            if (file != null)
            {
                if (status == 206) res.AddHeader("Content-Range", $"bytes {from}-{file.Length - 1}/{file.Length}");
                res.ContentType = "application/octet-stream";
                res.ContentLength64 = file.Length - from;
                res.OutputStream.Write(file, from, file.Length - from);
            }
            else
            {
                byte[] body = JsonSerializer.SerializeToUtf8Bytes(reply, Json);
                res.ContentType = "application/json";
                res.ContentLength64 = body.Length;
                res.OutputStream.Write(body);
            }
        }
        catch (Exception e) { Console.Error.WriteLine(ctx.Request.Url + ": " + e.Message); }
        finally { try { res.Close(); } catch { } }
    }

    static object Fail(string message) => new { ok = false, message };

    (int, object, byte[], int) Route(HttpListenerRequest req)
    {
        string page = req.Url!.Segments[^1];
        string slug = req.QueryString["game"];
        string auth = req.Headers["Authorization"];
        string token = auth != null && auth.StartsWith("Bearer ") ? auth[7..] : null;
        JsonObject user = token != null && tokens.TryGetValue(token, out var email) ? User(email) : null;

        switch (page)
        {
            case "sync.php": return (200, new { ok = true, stamp, signedIn = user != null }, null, 0);
            case "launcher.php":
            {
                var l = data["launcher"]!;
                byte[] bytes = LauncherFile();
                return (200, new { ok = true, version = (string)l["version"]!, url = Url + "launcher.exe", size = bytes.Length,
                                   sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() }, null, 0);
            }
            case "launcher.exe": return (200, null, LauncherFile(), 0);
            case "login.php": return Login(req);
        }

        if (token != null && user == null) return (401, Fail("That session isn't valid. Please sign in again."), null, 0);
        switch (page)
        {
            case "store.php":
                return (200, new { ok = true, games = Games().Select(g => Info(g, user)), featured = (string)Games().FirstOrDefault(g => (bool?)g["featured"] == true)?["slug"] }, null, 0);
            case "news.php": return (200, new { ok = true, news = data["news"] }, null, 0);
        }

        if (user == null) return (401, Fail("Please sign in."), null, 0);
        var game = Game(slug);
        switch (page)
        {
            case "me.php": return (200, new { ok = true, user = Public(user) }, null, 0);
            case "logout.php":
                tokens.Remove(token!);
                return (200, new { ok = true }, null, 0);
            case "library.php":
                return (200, new
                {
                    ok = true,
                    games = Games().Where(g => Owns(user, g)).Select(g => Info(g, user)),
                    notOwned = Games().Where(g => !Owns(user, g)).Select(g => Info(g, user)),
                }, null, 0);
        }

        if (game == null) return (404, Fail("There is no such game."), null, 0);
        if (!Owns(user, game)) return (403, Fail((string)game["name"] + " isn't on your account. Buy it in the Store to play it."), null, 0);
        switch (page)
        {
            case "play.php": return (200, new { ok = true, pass = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() }, null, 0);
        }

        if (!setups.TryGetValue(slug!, out var setup)) return (404, Fail("The download for " + (string)game["name"] + " isn't uploaded yet."), null, 0);
        switch (page)
        {
            case "hash.php":
                return (200, new { ok = true, file = (string)game["setup"]!["file"], size = setup.Length,
                                   sha256 = Convert.ToHexString(SHA256.HashData(setup)).ToLowerInvariant() }, null, 0);
            case "download.php":
            {
                // "bytes=N-": the rest of the file from byte N.
                string range = req.Headers["Range"];
                if (range == null || !range.StartsWith("bytes=")) return (200, null, setup, 0);
                int at = int.Parse(range[6..].TrimEnd('-'));
                if (at >= setup.Length) return (416, Fail("That part of the file doesn't exist."), null, 0);
                return (206, null, setup, at);
            }
        }
        return (404, Fail("Not found."), null, 0);
    }

    (int, object, byte[], int) Login(HttpListenerRequest req)
    {
        var body = JsonNode.Parse(req.InputStream);
        string login = (string)body?["login"] ?? "", password = (string)body?["password"] ?? "";
        var user = Users().FirstOrDefault(u =>
            string.Equals((string)u["email"], login, StringComparison.OrdinalIgnoreCase) || (string)u["username"] == login);
        if (user == null || (string)user["password"] != password) return (400, Fail("Wrong email or password."), null, 0);
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        tokens[token] = (string)user["email"]!;
        return (200, new { ok = true, token, user = Public(user) }, null, 0);
    }

    JsonObject User(string email) => Users().FirstOrDefault(u => (string)u["email"] == email);

    static object Public(JsonObject u) => new { id = (int)u["id"]!, name = (string)u["name"], username = (string)u["username"], email = (string)u["email"], initials = (string)u["initials"] };

    static bool Owns(JsonObject user, JsonObject game) => user != null && user["owned"]!.AsArray().Any(s => (string)s == (string)game["slug"]);

    /// <summary>A game as the launcher reads it: its own fields, whether this user owns it, play time and the setup file.</summary>
    JsonObject Info(JsonObject game, JsonObject user)
    {
        var info = game.DeepClone().AsObject();
        info.Remove("setup");
        info["owned"] = Owns(user, game);
        info["playSeconds"] = (long?)user?["playSeconds"]?[(string)game["slug"]!] ?? 0;
        if (setups.TryGetValue((string)game["slug"]!, out var setup))
            info["installer"] = new JsonObject { ["file"] = (string)game["setup"]!["file"], ["size"] = setup.Length };
        return info;
    }

    byte[] LauncherFile() => File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(dataPath)!, (string)data["launcher"]!["file"]!));
}
