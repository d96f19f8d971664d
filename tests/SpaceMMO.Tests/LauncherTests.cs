using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Server = SpaceMMO.PatchServer.PatchServer;

namespace SpaceMMO.Tests;

/// <summary>
/// The built launcher run under Mono as a user runs it, from a folder of its own with a fresh HOME,
/// against the stand-in patch server, watched through its files and the stand-in game's output.
/// </summary>
public sealed class LauncherTests : IDisposable {
    readonly string root = UpdaterTests.Temp(), folder, content;
    readonly Server server;
    public LauncherTests() {
        folder = Directory.CreateDirectory(Path.Combine(root, "launcher")).FullName; content = Path.Combine(root, "content");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "SpaceMMO Launcher.exe"), Exe);
        int port = UpdaterTests.FreePort();
        File.WriteAllBytes(Path.Combine(folder, "launcher.json"), JsonSerializer.SerializeToUtf8Bytes(UpdaterTests.Settings() with { Endpoint = $"http://127.0.0.1:{port}/" }));
        var game = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "SpaceMMO.exe"), Path.Combine(game, "SpaceMMO.exe"));
        Server.PublishGame(content, game, "1.0", "First");
        Server.PublishLauncher(content, Exe, 1);
        server = new(content, port);
    }
    public void Dispose() { KillAll(); server.Dispose(); }
    string Exe => Path.Combine(folder, "SpaceMMO Launcher.exe");
    string Marker(string name) => Path.Combine(folder, name);
    // Every launcher, updater and game process of this test names its folder on its command line.
    void KillAll() {
        foreach (var proc in Directory.GetDirectories("/proc"))
            try { if (File.ReadAllText(Path.Combine(proc, "cmdline")).Contains(root)) Process.GetProcessById(int.Parse(Path.GetFileName(proc))).Kill(); }
            catch (Exception) { }
        Thread.Sleep(500);
    }
    Process Start(string arguments = "") {
        var start = new ProcessStartInfo(Exe, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
        return Process.Start(start)!;
    }
    static void WaitFor(Func<bool> condition) {
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (!condition()) { Assert.True(DateTime.UtcNow < deadline, "Timed out"); Thread.Sleep(250); }
    }
    // The stand-in game inherits the launcher's output and names the folder it runs from.
    void AssertGameStarts(Process launcher) {
        var line = Task.Run(() => launcher.StandardOutput.ReadLine());
        Assert.True(line.Wait(TimeSpan.FromSeconds(90)), "The game did not start");
        Assert.Contains($"started in {Path.Combine(root, "home", ".local", "share", "SpaceMMO", "Game", "1.0")}", line.Result);
    }
    // Byte 1 on the pipe, as a second copy sends for a play link.
    static void SendPlay() { using var pipe = new NamedPipeClientStream(".", "SpaceMMO.Launcher.Play", PipeDirection.Out); pipe.Connect(30000); pipe.WriteByte(1); }
    string Read(string marker) { try { return File.ReadAllText(Marker(marker)); } catch (IOException) { return ""; } }

    [Fact]
    public async Task APlayLinkInstallsTheGameAndStartsIt() {
        using var launcher = Start("spacemmo://play");
        AssertGameStarts(launcher);
        // The published launcher is this one's own sequence, so it is never installed again.
        Assert.Equal("1", Read("launcher.ready"));
        Assert.False(Directory.Exists(Marker("self-update")));
        // A play request while the game runs is dropped, not kept for the minute's check after exit.
        SendPlay();
        var again = Task.Run(() => launcher.StandardOutput.ReadLine());
        Assert.NotSame(again, await Task.WhenAny(again, Task.Delay(TimeSpan.FromSeconds(75))));
    }

    [Fact]
    public void PlayByteOnThePipeStartsTheGame() {
        using var launcher = Start();
        WaitFor(() => File.Exists(Marker("launcher.ready")));
        SendPlay();
        AssertGameStarts(launcher);
    }

    [Fact]
    public void ANewerLauncherReplacesThisOneAndOneThatCannotStartIsRolledBack() {
        var newer = Path.Combine(AppContext.BaseDirectory, "launcher2", "SpaceMMO Launcher.exe");
        Server.PublishLauncher(content, newer, 2);
        Start().Dispose();
        WaitFor(() => Read("launcher.ready") == "2");
        KillAll();
        var broken = Path.Combine(root, "broken.exe");
        File.WriteAllBytes(broken, new byte[4096]);
        Server.PublishLauncher(content, broken, 3);
        Start().Dispose();
        WaitFor(() => Read("launcher.failed") == "3" && Read("launcher.ready") == "2");
        Assert.Equal(File.ReadAllBytes(newer), File.ReadAllBytes(Exe));
    }
}
