using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SpaceMMO.Updates;
using Server = SpaceMMO.PatchServer.PatchServer;

namespace SpaceMMO.Tests;

/// <summary>The game updater against releases published and served by the stand-in patch server.</summary>
public sealed class UpdaterTests : IDisposable {
    readonly string root = Temp(), content, game, installed;
    readonly Server server; readonly Updater updater;
    /// <summary>
    /// With the server's 256 KiB chunks, 600 KiB gives world.pak three parts of 256, 256 and 88
    /// KiB.
    /// </summary>
    readonly byte[] pack = new byte[600 * 1024];
    public UpdaterTests() {
        content = Path.Combine(root, "content"); game = Path.Combine(root, "game"); installed = Path.Combine(root, "installed");
        // A fixed seed gives the same bytes on every run.
        new Random(1).NextBytes(pack);
        Directory.CreateDirectory(Path.Combine(game, "data"));
        File.WriteAllBytes(Path.Combine(game, "data", "world.pak"), pack);
        File.WriteAllText(Path.Combine(game, "SpaceMMO.exe"), "game");
        Server.PublishGame(content, game, "1.0", "First");
        int port = FreePort();
        server = new(content, port);
        // The public key comes from launcher.json in the test output folder; only the address is
        // changed, to this test's port.
        updater = new(installed, Settings() with { Endpoint = $"http://127.0.0.1:{port}/" });
    }
    public void Dispose() { updater.Dispose(); server.Dispose(); Directory.Delete(root, true); }
    internal static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "spacemmo-" + Guid.NewGuid().ToString("n"))).FullName;
    /// <summary>
    /// Port 0 makes the OS pick an unused port, which is read back and released so the server can
    /// bind it.
    /// </summary>
    internal static int FreePort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }
    internal static LauncherSettings Settings() => JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json")))!;
    string Installed(string version, string name) => Path.Combine(installed, version, name);
    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts each report, this calls the action at once on the
    /// updating thread; the last test relies on that to stop the server before a chunk is
    /// requested.
    /// </summary>
    sealed class Reports(Action<UpdateProgress> report) : IProgress<UpdateProgress> { public void Report(UpdateProgress value) => report(value); }

    [Fact]
    public async Task InstallsAReleaseWhoseFileHasSeveralParts() {
        List<UpdateProgress> reports = new();
        var release = await updater.Update(new Reports(reports.Add), CancellationToken.None);
        Assert.Equal(("1.0", "First"), (release.Version, release.Notes));
        Assert.Equal(3, release.Files.Single(f => f.Path == "data/world.pak").Parts.Count);
        Assert.Equal(pack, File.ReadAllBytes(Installed("1.0", "data/world.pak")));
        Assert.Equal("game", File.ReadAllText(Installed("1.0", "SpaceMMO.exe")));
        Assert.Equal(Path.Combine(installed, "1.0"), updater.GameDirectory(release));
        // The Checking report for world.pak comes before its size is added to Done, so Done is
        // below Total whichever file comes first.
        Assert.Contains(reports, r => r.Message.Contains("world.pak") && r.Done < r.Total);
        Assert.Equal(reports.Last().Total, reports.Last().Done);
    }

    [Fact]
    public async Task OnlyScanAndRepairRestoresADamagedFileOfTheRightSize() {
        await updater.Update(new Reports(_ => { }), CancellationToken.None);
        // The flipped byte lies in the second chunk, and the file keeps its 600 KiB length.
        var damaged = (byte[])pack.Clone(); damaged[300 * 1024] ^= 0xFF;
        File.WriteAllBytes(Installed("1.0", "data/world.pak"), damaged);
        await updater.Update(new Reports(_ => { }), CancellationToken.None);
        // Without a scan only the length is compared, so the damaged file counts as in place.
        Assert.Equal(damaged, File.ReadAllBytes(Installed("1.0", "data/world.pak")));
        File.Delete(Installed("1.0", "SpaceMMO.exe"));
        // The missing exe is fetched either way; the scan also hashes world.pak, finds the
        // mismatch and downloads it again.
        await updater.Update(new Reports(_ => { }), CancellationToken.None, scanAndRepair: true);
        Assert.Equal(pack, File.ReadAllBytes(Installed("1.0", "data/world.pak")));
        Assert.Equal("game", File.ReadAllText(Installed("1.0", "SpaceMMO.exe")));
    }

    [Fact]
    public async Task RefusesATamperedDescription() {
        var path = Path.Combine(content, "latest.json");
        var envelope = JsonSerializer.Deserialize<Envelope>(File.ReadAllBytes(path))!;
        // The signature still belongs to the original payload, so verification fails and Update
        // throws before it creates any folder.
        var payload = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.Payload)).Replace("\"First\"", "\"Forged\"");
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(envelope with { Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) }));
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.Update(new Reports(_ => { }), CancellationToken.None));
        Assert.False(Directory.Exists(installed));
    }

    [Fact]
    public void SafePathRefusesANameThatLeavesRoot() {
        Assert.Equal(Path.Combine(root, "data", "world.pak"), Protocol.SafePath(root, "data/world.pak"));
        Assert.Throws<InvalidDataException>(() => Protocol.SafePath(root, "../outside"));
        // The twin folder has root as a string prefix; the separator that SafePath adds after root
        // is what refuses it.
        Assert.Throws<InvalidDataException>(() => Protocol.SafePath(root, Path.Combine(root + "-twin", "file")));
    }

    [Fact]
    public async Task AServerThatStopsMidUpdateLeavesTheEarlierVersionAsItWas() {
        await updater.Update(new Reports(_ => { }), CancellationToken.None);
        // Seed 2 changes world.pak, so the 1.0 copy must no longer equal pack.
        new Random(2).NextBytes(pack);
        File.WriteAllBytes(Path.Combine(game, "data", "world.pak"), pack);
        Server.PublishGame(content, game, "2.0", "Second");
        // Disposing at the first Downloading report closes the listener before that file's first
        // chunk is requested, so the request fails.
        var stop = new Reports(p => { if (p.Message.StartsWith("Downloading")) server.Dispose(); });
        await Assert.ThrowsAnyAsync<Exception>(() => updater.Update(stop, CancellationToken.None));
        Assert.Equal("game", File.ReadAllText(Installed("1.0", "SpaceMMO.exe")));
        Assert.NotEqual(pack, File.ReadAllBytes(Installed("1.0", "data/world.pak")));
        // Chunks go into a .download file, which replaces the target only after the whole file is
        // verified.
        Assert.False(File.Exists(Installed("2.0", "data/world.pak")));
    }
}
