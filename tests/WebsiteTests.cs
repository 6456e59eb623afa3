/*
 * Each test drives one website job through the static Api against a local Website: sign-in and
 * session end, sign-out, library, resumable download, play passes, store, news and the sync stamp.
 * Every test calls Start first. Start gives the test its own data directory and a free port,
 * points Api.Base at the site and clears Api.Token. SignIn then puts a login token on Api so that
 * later calls are authorised. Each test disposes its Website through using.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using PribeVo.Core;
using PribeVo.Stubs;
using PribeVo.Views;
using Xunit;

namespace PribeVo.Tests;

/// <summary>The jobs through Api against the stand-in website; one class, as Api's token is shared.</summary>
public class WebsiteTests
{
    /// <summary>
    /// Path of this test's copied data.json, kept so the sync test can edit the file the running
    /// Website reads.
    /// </summary>
    string dataPath;

    /// <summary>The stand-in on a free loopback port with its own copy of the data, and Api pointed at it.</summary>
    Website Start()
    {
        string dir = TestHome.NewDir();
        // The files are copied into a fresh directory, so a test that edits data.json changes only
        // its own copy and not the build output.
        foreach (var f in new[] { "data.json", "launcher.bin" }) File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(dir, f));
        dataPath = Path.Combine(dir, "data.json");
        // Binding port 0 makes the OS choose a free port, and stopping the listener at once frees
        // that number for Website to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var site = new Website(port, dataPath);
        Api.Base = site.Url + "v1/";
        // Cleared so that no token from an earlier test is sent before this test signs in.
        Api.Token = null;
        return site;
    }

    /// <summary>
    /// Stores the token from Login on Api, so every later Api call in the test carries it. The
    /// default email and password are an account that the copied data accepts.
    /// </summary>
    async Task SignIn(string email = "ada@example.com", string password = "orbit-123") => Api.Token = (await Api.Login(email, password)).Token;

    [Fact]
    public async Task Sign_in_checks_the_password_and_an_unknown_session_ends()
    {
        using var site = Start();
        var wrong = await Api.Login("ada@example.com", "nope");
        Assert.False(wrong.Ok);
        Assert.Equal("Wrong email or password.", wrong.Message);
        Assert.Null(wrong.Token);

        // An upper-case email still signs in, which shows the email match ignores case.
        var r = await Api.Login("ADA@example.com", "orbit-123");
        Assert.True(r.Ok);
        Assert.False(string.IsNullOrEmpty(r.Token));
        Api.Token = r.Token;
        var me = await Api.Me();
        Assert.Equal(("ada", "Ada Lovelace", "AL"), (me.User.Username, me.User.Name, me.User.Initials));

        // SessionExpired is static, so the handler is removed in finally to keep it from counting
        // in other tests.
        int ended = 0;
        Action count = () => ended++;
        Api.SessionExpired += count;
        try
        {
            // An unknown token must make Api drop its token and raise SessionExpired exactly once.
            Api.Token = "not-a-token";
            var refused = await Api.Me();
            Assert.False(refused.Ok);
            Assert.StartsWith("Your session", refused.Message);
            Assert.Null(Api.Token);
            Assert.Equal(1, ended);
        }
        finally { Api.SessionExpired -= count; }
    }

    [Fact]
    public async Task After_sign_out_the_token_is_refused()
    {
        using var site = Start();
        await SignIn();
        string token = Api.Token;
        Assert.True((await Api.Logout()).Ok);
        // Putting the old token back after Logout checks that the server itself refuses it,
        // whatever Logout did to Api.Token locally.
        Api.Token = token;
        Assert.StartsWith("Your session", (await Api.Me()).Message);
    }

    [Fact]
    public async Task The_library_holds_the_owned_games_with_their_installers_and_play_time()
    {
        using var site = Start();
        await SignIn();
        var r = await Api.Library();
        Assert.True(r.Ok);
        Assert.Equal(new[] { "orbit", "star-fall-2" }, r.Games.Select(g => g.Slug));
        Assert.All(r.Games, g => Assert.True(g.Owned));
        Assert.Equal(new[] { "deep-harbor", "nightline" }, r.NotOwned.Select(g => g.Slug));

        // GameVM wraps the game info to check the values it derives for display: registry key,
        // play time and status text.
        var orbit = new GameVM { Info = r.Games[0] };
        Assert.Equal("Orbit_Setup_1.2.0.exe", orbit.Info.Installer.File);
        Assert.Equal("Orbit", orbit.RegKey);
        Assert.Equal("1h 02m played", orbit.PlayTimeText);
        Assert.Equal("Download coming soon", new GameVM { Info = r.Games[1] }.StatusText);
    }

    [Fact]
    public async Task A_download_cut_part_way_resumes_from_its_offset_and_holds_the_game()
    {
        using var site = Start();
        await SignIn();
        string part = Path.Combine(TestHome.NewDir(), "Orbit_Setup_1.2.0.exe.part");
        // ResponseHeadersRead lets the body be read as a stream, so only the first 100 bytes are
        // written before everything is disposed. That mimics a dropped download.
        using (var res = await Api.Http.SendAsync(Api.Request(HttpMethod.Get, Api.DownloadUrl("orbit", "full")), HttpCompletionOption.ResponseHeadersRead))
        using (var src = await res.Content.ReadAsStreamAsync())
        using (var dst = File.Create(part))
        {
            var buf = new byte[100];
            await src.ReadExactlyAsync(buf);
            dst.Write(buf);   // the connection drops here
        }

        var req = Api.Request(HttpMethod.Get, Api.DownloadUrl("orbit", "full"));
        // Range 100- asks for every byte from offset 100 on. A 206 reply appended to the 100-byte
        // part gives the whole file.
        req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(100, null);
        using (var res = await Api.Http.SendAsync(req))
        {
            Assert.Equal(HttpStatusCode.PartialContent, res.StatusCode);
            using var dst = new FileStream(part, FileMode.Append);
            await res.Content.CopyToAsync(dst);
        }

        // The server's size and SHA-256 must match the joined file, which proves no bytes were
        // lost or repeated where the two parts meet.
        var hash = await Api.FileHash("orbit", "full");
        Assert.Equal(new FileInfo(part).Length, hash.Size);
        using (var s = File.OpenRead(part))
            Assert.Equal(hash.Sha256, Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant());

        // Find returns the offset and length of the zip inside the installer. SubStream exposes
        // only that range, so ZipArchive can read it as a whole archive.
        Assert.True(Payload.Find(part, out var start, out var len));
        var info = Payload.ReadInfo(part, start, len);
        Assert.Equal(("Orbit", "1.2.0", "Orbit.exe", "orbit"), (info["name"], info["version"], info["exe"], info["game"]));
        using var fs = File.OpenRead(part);
        using var arch = new ZipArchive(new SubStream(fs, start, len), ZipArchiveMode.Read);
        using var exe = new StreamReader(arch.GetEntry(info["exe"])!.Open());
        Assert.Equal("placeholder game program", exe.ReadToEnd());
    }

    [Fact]
    public async Task Play_passes_are_new_each_time_and_only_for_owned_games()
    {
        using var site = Start();
        await SignIn();
        // Two requests for the same game must return different passes.
        var a = await Api.PlayPass("orbit");
        var b = await Api.PlayPass("orbit");
        Assert.True(a.Ok && b.Ok);
        Assert.NotEqual(a.Pass, b.Pass);

        var refused = await Api.PlayPass("deep-harbor");
        Assert.False(refused.Ok);
        Assert.Null(refused.Pass);
        Assert.Equal("Deep Harbor isn't on your account. Buy it in the Store to play it.", refused.Message);
    }

    [Fact]
    public async Task The_store_shows_owned_sale_and_coming_soon_games()
    {
        using var site = Start();
        await SignIn();
        var r = await Api.Store();
        Assert.Equal("orbit", r.Featured);
        // StoreItem computes the price text, ribbon and sale flag from each game's info.
        var items = r.Games.ToDictionary(g => g.Slug, g => new StoreItem { Info = g });
        Assert.Equal("In your library", items["orbit"].PriceText);
        var sale = items["deep-harbor"];
        // For example, $24.99 at 25% off is 18.7425, shown as $18.74.
        Assert.Equal((true, "SALE -25%", "$18.74", "$24.99"), (sale.OnSale, sale.RibbonText, sale.PriceText, sale.WasText));
        Assert.Equal("Coming soon", items["nightline"].PriceText);
    }

    [Fact]
    public async Task News_arrives_and_patch_notes_group_by_section()
    {
        using var site = Start();
        // News needs no sign-in, because this test never calls SignIn.
        var r = await Api.News();
        Assert.True(r.Ok);
        Assert.Equal(3, r.News.Count);
        var patch = r.News.Single(n => n.Type == "patch");
        // PatchSections returns the body's headed groups in their order, so index 2 is Bug fixes.
        var sections = NewsText.PatchSections(patch.Body);
        Assert.Equal(new[] { "New", "Improved", "Bug fixes" }, sections.Select(s => s.Key));
        Assert.Equal(new[] { "Crash when docking" }, sections[2].Value);
    }

    [Fact]
    public async Task The_sync_stamp_changes_when_the_website_data_changes()
    {
        using var site = Start();
        // Sync answers while signed out and reports SignedIn as false.
        var before = await Api.Sync();
        Assert.True(before.Ok);
        Assert.False(before.SignedIn);
        await SignIn();
        var same = await Api.Sync();
        // Signing in alone must leave the stamp unchanged.
        Assert.Equal((before.Stamp, true), (same.Stamp, same.SignedIn));

        // Editing the copied data.json on disk changes both the stamp and the library without
        // restarting Website, so the data is read from the file again.
        File.WriteAllText(dataPath, File.ReadAllText(dataPath).Replace("\"version\": \"1.2.0\"", "\"version\": \"1.3.0\""));
        var after = await Api.Sync();
        Assert.NotEqual(before.Stamp, after.Stamp);
        Assert.Equal("1.3.0", (await Api.Library()).Games[0].Version);
    }
}
