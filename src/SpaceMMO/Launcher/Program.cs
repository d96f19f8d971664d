using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using SpaceMMO.Updates;

namespace SpaceMMO.Launcher;

static class Program {
    [STAThread]
    static void Main(string[] args) {
        ApplicationConfiguration.Initialize();
        // This mode runs before the mutex is taken, so it never counts as an instance; any error
        // is shown and the process exits.
        if (args.FirstOrDefault() == "--apply-launcher-update") {
            try { SelfUpdate.Apply(args); } catch (Exception ex) { MessageBox.Show(ex.Message, "Launcher update"); }
            return;
        }
        using Mutex instance = new(false, @"Local\SpaceMMO.Launcher");
        bool owner;
        // WaitOne(0) tests ownership without blocking; an abandoned mutex means the previous owner
        // died without releasing it, and this thread now holds it, so it becomes the owner.
        try { owner = instance.WaitOne(0); }
        catch (AbandonedMutexException) { owner = true; }
        bool direct = args.Any(a => a.Equals("spacemmo://play", StringComparison.OrdinalIgnoreCase)
            || a.Equals("spacemmo://play/", StringComparison.OrdinalIgnoreCase));

        // Sends 1 for play or 2 to only surface the window; a timeout after 2 seconds means no
        // server is listening yet, for example while the first instance is still starting.
        if (!owner) {
            try {
                using var pipe = new NamedPipeClientStream(".", "SpaceMMO.Launcher.Play", PipeDirection.Out);
                pipe.Connect(2000);
                pipe.WriteByte(direct ? (byte)1 : (byte)2);
            }
            catch (IOException) { MessageBox.Show("SpaceMMO Launcher is already open. Use its Play button.", "SpaceMMO"); }
            catch (TimeoutException) { MessageBox.Show("SpaceMMO Launcher is starting. Please try again.", "SpaceMMO"); }
            return;
        }

        // Only the owner reaches this point, so ReleaseMutex in finally is never called on a mutex
        // this process does not hold.
        try { Application.Run(new LauncherWindow(direct)); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "SpaceMMO Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { instance.ReleaseMutex(); }
    }
}

internal sealed class LauncherWindow : Form {
    /// <summary>
    /// shutdown is cancelled on closing so the pipe listener and any running update stop.
    /// </summary>
    readonly LauncherSettings settings; readonly Updater updater; readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// busy blocks re-entry into UpdateGame from the timer, buttons and pipe, and also blocks
    /// Launch; playRequested holds a pending play until an update succeeds.
    /// </summary>
    Release? release; Process? game; bool busy; bool playRequested;
    readonly Label status = new(), version = new();
    readonly Button play = new(), retry = new(), repair = new();
    readonly ProgressBar progress = new(); readonly RichTextBox notes = new();
    readonly System.Windows.Forms.Timer timer = new() { Interval = 60000 };
    public LauncherWindow(bool requestPlay) {
        playRequested = requestPlay;
        // Reads launcher.json beside the executable; a null result throws, and the exception
        // reaches the catch in Main, which shows it.
        settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json"))) ?? throw new InvalidDataException("Missing launcher configuration.");
        // The per-user game root; Updater maps each release to its own folder under it through
        // GameDirectory.
        string gameDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpaceMMO", "Game");
        updater = new(gameDir, settings);
        Text = "SpaceMMO — Launcher"; ClientSize = new(1060, 720); MinimumSize = new(930, 680);
        StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(14, 21, 31); ForeColor = Color.FromArgb(222, 230, 239); Font = new Font("Segoe UI", 10);
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        grid.ColumnStyles.Add(new(SizeType.Absolute, 180)); grid.ColumnStyles.Add(new(SizeType.Percent, 100));
        Controls.Add(grid);
        var side = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(19, 29, 41), Padding = new(22) };
        grid.Controls.Add(side, 0, 0);
        side.Controls.Add(new Label { Text = "S P A C E\nM M O", Location = new(24, 35), AutoSize = true, Font = new("Segoe UI", 19, FontStyle.Bold), ForeColor = Color.FromArgb(157, 218, 202) });
        side.Controls.Add(new Label { Text = "YOUR UNIVERSE", Location = new(24, 155), AutoSize = true, Font = new("Segoe UI", 8), ForeColor = Color.SlateGray });
        side.Controls.Add(new Label { Text = "●  SpaceMMO", Location = new(24, 190), AutoSize = true, Font = new("Segoe UI", 12, FontStyle.Bold) });
        var patchButton = Button("Patch notes ↗", Color.FromArgb(35, 51, 66)); patchButton.SetBounds(20, 245, 140, 42); side.Controls.Add(patchButton);
        patchButton.Click += (_, _) => Process.Start(new ProcessStartInfo(settings.Endpoint) { UseShellExecute = true });
        var files = Button("Game files", Color.FromArgb(35, 51, 66)); files.SetBounds(20, 297, 140, 42); side.Controls.Add(files);
        // Does nothing until a successful update has set release.
        files.Click += (_, _) => { if (release is not null) Process.Start(new ProcessStartInfo("explorer.exe", updater.GameDirectory(release)) { UseShellExecute = true }); };
        repair.Text = "Scan and Repair"; Style(repair, Color.FromArgb(35, 51, 66)); repair.SetBounds(20, 349, 140, 42); side.Controls.Add(repair);
        repair.Click += async (_, _) => await UpdateGame(scanAndRepair: true);
        var right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Margin = Padding.Empty };
        right.RowStyles.Add(new(SizeType.Absolute, 275)); right.RowStyles.Add(new(SizeType.Percent, 100)); right.RowStyles.Add(new(SizeType.Absolute, 116));
        grid.Controls.Add(right, 1, 0);
        right.Controls.Add(new Hero { Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0);
        var body = new Panel { Dock = DockStyle.Fill, Padding = new(30, 18, 30, 16) };
        right.Controls.Add(body, 0, 1);
        version.Text = "LATEST DISPATCH"; version.Dock = DockStyle.Top; version.Height = 38; version.Font = new("Segoe UI", 14, FontStyle.Bold);
        notes.Dock = DockStyle.Fill; notes.ReadOnly = true; notes.BorderStyle = BorderStyle.None; notes.BackColor = BackColor; notes.ForeColor = Color.FromArgb(181, 197, 212); notes.Font = new("Segoe UI", 11); notes.DetectUrls = false;
        notes.Text = "Connecting to the patch server…";
        // The Fill control is added before the Top header so the header takes its strip and the
        // notes fill the rest.
        body.Controls.Add(notes); body.Controls.Add(version);
        var dock = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(22, 33, 47), Padding = new(25) };
        right.Controls.Add(dock, 0, 2);
        play.Text = "PLAY"; Style(play, Color.FromArgb(144, 211, 190)); play.ForeColor = Color.FromArgb(13, 39, 33); play.Font = new("Segoe UI", 16, FontStyle.Bold); play.Size = new(175, 60); play.Dock = DockStyle.Right; play.Enabled = false;
        play.Click += (_, _) => Launch(); dock.Controls.Add(play);
        var statusHost = new Panel { Dock = DockStyle.Fill, Padding = new(0, 0, 22, 0) };
        // BringToFront makes the Fill panel lay out after the right-docked Play button, so it
        // takes only the space left of it.
        dock.Controls.Add(statusHost); statusHost.BringToFront();
        status.Text = "Checking for updates…"; status.AutoEllipsis = true; status.Dock = DockStyle.Top; status.Height = 25;
        progress.Dock = DockStyle.Top; progress.Height = 7;
        retry.Text = "Check for updates"; Style(retry, Color.FromArgb(35, 51, 66)); retry.Dock = DockStyle.Bottom; retry.Height = 26;
        retry.Click += async (_, _) => await UpdateGame();
        // Added last, status docks at the very top, with the progress bar just beneath it and
        // retry along the bottom.
        statusHost.Controls.Add(retry); statusHost.Controls.Add(progress); statusHost.Controls.Add(status);
        Shown += async (_, _) => {
            SelfUpdate.Ready();
            // The listener is started without awaiting; it runs on the UI thread between awaits
            // until shutdown is cancelled.
            _ = ListenForPlay();
            await UpdateGame(); };
        // Skips a tick while a check runs; UpdateGame checks busy again itself.
        timer.Tick += async (_, _) => {
            if (!busy) {
                await UpdateGame();
            }
        };

        timer.Start();
        FormClosing += (_, _) => shutdown.Cancel();
        FormClosed += (_, _) => { timer.Dispose(); updater.Dispose(); shutdown.Dispose(); };
    }
    async Task ListenForPlay() {
        while (!shutdown.IsCancellationRequested) {
            try {
                // Each connection gets a fresh single-instance server; the loop creates the next
                // one after this one is disposed.
                using var pipe = new NamedPipeServerStream("SpaceMMO.Launcher.Play", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(shutdown.Token);
                // The read is bounded to 3 seconds and to shutdown; expiry throws
                // OperationCanceledException, which is ignored, and the loop waits for a new
                // client.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
                deadline.CancelAfter(3000);
                byte[] value = new byte[1];
                // Zero bytes means the client disconnected without writing, so the window is not
                // touched.
                if (await pipe.ReadAsync(value, deadline.Token) == 0) continue;
                Show(); WindowState = FormWindowState.Normal; Activate();
                // When busy, the running UpdateGame sees playRequested at its end and launches;
                // any other byte only restores the window.
                if (value[0] == 1) {
                    playRequested = true;
                    if (!busy) await UpdateGame();
                }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { await Task.Delay(250); }
        }
    }
    static Button Button(string text, Color color) { var b = new Button { Text = text }; Style(b, color); return b; }
    static void Style(Button b, Color color) { b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.BackColor = color; b.ForeColor = Color.White; b.Cursor = Cursors.Hand; }
    /// <summary>
    /// True if the process this launcher started is still alive, or if any process named SpaceMMO
    /// is running.
    /// </summary>
    bool GameRunning() => game is { HasExited: false } || Process.GetProcessesByName("SpaceMMO").Any(p => { using (p) return !p.HasExited; });
    async Task UpdateGame(bool scanAndRepair = false) {
        if (busy) return;
        // All three buttons stay disabled for the whole check; Play is re-enabled only after a
        // successful update.
        busy = true; retry.Enabled = repair.Enabled = play.Enabled = false;
        try {
            // Receives a status callback and the pending play flag; a true result closes the
            // launcher without touching game files.
            if (await SelfUpdate.Check(settings, message => status.Text = message, playRequested, shutdown.Token)) { Close(); return; }
            // Game files are never touched while the game is running, and a play request made
            // meanwhile is dropped rather than replayed once the game exits.
            if (GameRunning()) { playRequested = false; status.Text = "Game running — game updates resume after exit"; return; }
            // Percent is Done*100/Total clamped to 0–100, e.g. Done 30 of Total 120 gives 25; a
            // Total of 0 shows 0, and reports after disposal are dropped.
            release = await updater.Update(new Progress<UpdateProgress>(p => { if (!IsDisposed) { status.Text = p.Message; progress.Value = p.Total > 0 ? (int)Math.Clamp(p.Done * 100 / p.Total, 0, 100) : 0; } }), shutdown.Token, scanAndRepair);
            version.Text = release.Version; notes.Text = release.Notes; play.Enabled = true; status.Text = "Up to date · Ready to play";
        }
        catch (OperationCanceledException) {
            // A cancellation while the window is not closing is reported as a timeout; on shutdown
            // nothing is shown.
            if (!shutdown.IsCancellationRequested) status.Text = "Download timed out — select Check for updates";
        }
        catch (Exception ex) { status.Text = "Update unavailable — select Check for updates"; notes.Text = ex.Message + "\n\nYour installed game files have been preserved. Check that the patch server is running, then retry."; }
        finally { busy = false; if (!IsDisposed) retry.Enabled = repair.Enabled = true; }
        // A pending play runs only after a successful update has enabled Play, and it is cleared
        // once used.
        if (playRequested && play.Enabled && !IsDisposed) { playRequested = false; Launch(); }
    }
    void Launch() {
        // No launch during a check, before any release is known, or while any game process runs.
        if (busy || release is null || GameRunning()) return;
        try {
            string dir = updater.GameDirectory(release);
            // The Process is kept in game so GameRunning can tell when this launch has exited.
            game = Process.Start(new ProcessStartInfo(Path.Combine(dir, "SpaceMMO.exe")) { WorkingDirectory = dir, UseShellExecute = false });
            // Play stays disabled until a later successful check, at most a minute away through
            // the timer, enables it again.
            play.Enabled = false; status.Text = "Game running";
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Could not launch game"); }
    }
}

/// <summary>
/// Paints the header art: a gradient background, a star field, a ringed planet and three lines of
/// text.
/// </summary>
internal sealed class Hero : Panel {
    public Hero() { DoubleBuffered = true; }
    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var bg = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle, Color.FromArgb(24, 44, 64), Color.FromArgb(8, 16, 26), 25);
        g.FillRectangle(bg, ClientRectangle);
        // A fixed seed gives the same stars on every repaint; Math.Max keeps each upper bound at
        // least 1 when the panel has no size.
        Random random = new(7);
        for (int i = 0; i < 95; i++) { int x = random.Next(Math.Max(Width, 1)), y = random.Next(Math.Max(Height, 1)); using var dot = new SolidBrush(Color.FromArgb(random.Next(40, 160), 210, 230, 240)); g.FillEllipse(dot, x, y, 2, 2); }
        // The 310-pixel planet starts 300 pixels from the right edge, so 10 pixels run past it,
        // and it is taller than the 275-pixel row, so its bottom is cut off.
        var planet = new Rectangle(Width - 300, 34, 310, 310);
        using var p = new System.Drawing.Drawing2D.LinearGradientBrush(planet, Color.FromArgb(77, 126, 137), Color.FromArgb(10, 21, 33), 145);
        g.FillEllipse(p, planet);
        using var ring = new Pen(Color.FromArgb(80, 134, 165, 172), 2);
        g.DrawEllipse(ring, planet);
        using var small = new Font("Segoe UI", 9, FontStyle.Bold);
        using var largeFont = new Font("Segoe UI", 32, FontStyle.Bold);
        using var sub = new Font("Segoe UI", 11);
        using var teal = new SolidBrush(Color.FromArgb(163, 219, 202));
        g.DrawString("A PERSISTENT SPACE ADVENTURE", small, teal, 30, 29);
        g.DrawString("A universe\nworth exploring.", largeFont, Brushes.White, 25, 66);
        g.DrawString("Make your home among the stars.", sub, Brushes.LightSteelBlue, 31, 215);
    }
}
