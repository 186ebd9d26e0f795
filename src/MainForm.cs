/*
 * Draws the patcher window by hand: a background image, cycling eye frames, rising embers, a
 * progress bar and image buttons with their own hit testing, repainted about 30 times a second.
 * Shortly after the window is shown, Start runs Patcher.Run on a background thread; the worker
 * reports through the IUi methods, which queue closures that Pump runs on the UI thread every 50
 * ms. On success the play button is enabled, and Play starts the game and ends the process; on
 * failure the same button becomes a retry that calls Start again.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;

namespace PelmeNex;

/// <summary>Form with a double buffer. The fire effect runs at 30 fps over a 960x540 client area.</summary>
sealed class MainForm : Form, IUi
{
    const int W = 960, H = 540;
    static readonly Color CopperL = Hex("#f0c08a");
    static readonly Color Bg = Hex("#0e0b09"), TextC = Hex("#ece3d8"), Muted = Hex("#a49688"),
        Err = Hex("#ff8a7a"), Dim = Hex("#6d645c"), Dark = Hex("#241206");
    static readonly Color[] EmberC = [Hex("#ffd38a"), Hex("#ffa64d"), Hex("#f07a24"), Hex("#b04a14"), Hex("#6a2a0c")];
    /// <summary>
    /// Interface strings are looked up by index in Texts.L.
    /// </summary>
    static string[] L => Texts.L;
    static Color Hex(string h) => ColorTranslator.FromHtml(h);
    /// <summary>
    /// Animate lowers Y by V·0.8 each tick and advances P, which OnPaint feeds into a sine to pick
    /// the colour; R is the radius.
    /// </summary>
    sealed class Ember { public double X, Y, V, P, R; }

    /// <summary>
    /// Box is both the hit area and the drawing rectangle, centred on (Cx, Cy); buttons with On
    /// false are drawn dimmed and ignore clicks.
    /// </summary>
    sealed class Btn
    {
        public string Label = "";
        public Rectangle Box;
        public Bitmap[] Imgs = [];
        public Action Cmd = null!;
        public bool Primary, Hover, On = true;
        public Font Font = null!;
        public int Cx, Cy;
    }

    /// <summary>
    /// Path relative to bas; after a successful run Work replaces it with patcher.Launch.
    /// </summary>
    string launch = "Taltevel.exe";
    readonly string bas;
    /// <summary>
    /// Closures queued from the worker thread; Pump runs them on the UI thread, so drawing state is
    /// only changed there.
    /// </summary>
    readonly ConcurrentQueue<Action> q = new();
    readonly Random rnd = new();
    /// <summary>
    /// Failed loads are stored as null so a missing resource is not looked up again.
    /// </summary>
    readonly Dictionary<string, Bitmap?> images = new();
    readonly List<Bitmap> eyes = [];
    readonly List<Ember> embers = [];
    readonly Dictionary<string, Btn> buttons = new();
    readonly List<Btn> order = [];
    /// <summary>
    /// Clock.Now of the last FileProgress call, or 0 when idle; written by the worker and read by
    /// Pump.
    /// </summary>
    double net;
    readonly Bitmap? bg;
    int eyeI;
    readonly Point eyePos;
    readonly int top;
    readonly int bx0, bx1, by0, by1;
    double barFrac;
    string stText = "", spText = "", verText = "";
    Color stColor = TextC;
    readonly Font fSt = new("Segoe UI", 11), fSp = new("Segoe UI", 10), fVer = new("Segoe UI", 9),
        fLabel = new("Segoe UI", 9, FontStyle.Bold), fPrimary = new("Segoe UI", 13, FontStyle.Bold), fSec = new("Segoe UI", 10, FontStyle.Bold);
    readonly SolidBrush barCover = new(Hex("#120d0a"));
    readonly Pen barLine = new(Hex("#7a4c26"));
    readonly SolidBrush[] emberBrush = EmberC.Select(c => new SolidBrush(c)).ToArray();
    readonly System.Windows.Forms.Timer tAnim = new(), tPump = new();

    public MainForm(string bas)
    {
        this.bas = bas;

        // Remove leftovers from an earlier update.
        var self = Paths.SelfExe();
        if (self is not null)
        {
            try
            {
                var d = Path.GetDirectoryName(self)!;
                // With the executable at app.exe, entries such as app.exe.1.old in the same folder
                // are deleted; errors are ignored.
                var pref = Path.GetFileName(self) + ".";
                foreach (var f in Directory.EnumerateFileSystemEntries(d))
                {
                    var n = Path.GetFileName(f);
                    if (n.StartsWith(pref, StringComparison.Ordinal) && n.EndsWith(".old", StringComparison.Ordinal))
                        Paths.Remove(f);
                }
            }
            catch { }
        }

        Text = "Taltevel"; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        BackColor = Bg; ClientSize = new Size(W, H); StartPosition = FormStartPosition.Manual;
        // Falls back to a 1920x1080 screen when there is no primary screen; the window is centred
        // horizontally and placed a third of the way down.
        var sb = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1920, 1080);
        Location = new Point((sb.Width - W) / 2, (sb.Height - H) / 3);
        try { using var r = Res("assets/taltevel.ico"); if (r is not null) Icon = new Icon(r); } catch { }
        // With UserPaint and Opaque no background erase happens, and the double buffer keeps the
        // 30 fps repaints from flickering.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque, true);

        // The layout comes from one source of truth, layout.json.
        int[] eyePos = new int[2];
        // Defaults apply when layout.json is missing or malformed: no eye frames, eyes at (0, 0)
        // and the panel at 406. A value parsed before the failing property is kept.
        int levels = 0, top = 406;
        try
        {
            using var lj = Res("assets/layout.json");
            using var doc = System.Text.Json.JsonDocument.Parse(lj);
            var r = doc.RootElement;
            eyePos = [r.GetProperty("eyes")[0].GetInt32(), r.GetProperty("eyes")[1].GetInt32()];
            levels = r.GetProperty("levels").GetInt32();
            top = r.GetProperty("panel").GetInt32();
        }
        catch { }
        this.top = top;

        bg = Image("patcher_bg");
        // Frames eyes_0 to eyes_(levels-1) are loaded in order; missing ones are skipped, so eyes
        // can hold fewer than levels frames.
        for (var i = 0; i < levels; i++)
        {
            var bm = Image("eyes_" + i);
            if (bm is not null) eyes.Add(bm);
        }
        this.eyePos = new Point(eyePos[0], eyePos[1]);
        // The first 30 embers are scattered over the whole sky instead of all starting at the
        // panel edge.
        for (var i = 0; i < 30; i++) embers.Add(NewEmber(true));

        // The bar spans x 32 to 928 and is 12 px tall; with top 406 it covers y 446 to 458.
        bx0 = 32; bx1 = W - 32; by0 = top + 40; by1 = top + 52;

        Button("play", L[3], 696, top + 68, 232, 46, Play, primary: true);
        Button("settings", L[4], 32, top + 71, 170, 40, Settings);
        Button("web", L[5], 214, top + 71, 170, 40, () => Open(Cfg.Server));
        // Icon buttons have no label, and their disabled image repeats the normal one.
        Button("discord", "", 68, top - 106, 68, 68, () => Open(Cfg.Discord),
            states: ["ico_discord", "ico_discord_h", "ico_discord"]);
        Button("site", "", 174, top - 106, 68, 68, () => Open(Cfg.Server),
            states: ["ico_web", "ico_web_h", "ico_web"]);

        // 33 ms gives roughly 30 frames per second; the one-shot 200 ms timer delays the first
        // patch run until after the window is shown and then disposes itself.
        tAnim.Interval = 33; tAnim.Tick += (_, _) => Animate();
        tPump.Interval = 50; tPump.Tick += (_, _) => Pump();
        var tStart = new System.Windows.Forms.Timer { Interval = 200 };
        tStart.Tick += (_, _) => { tStart.Stop(); tStart.Dispose(); Start(); };
        Shown += (_, _) => { tStart.Start(); tPump.Start(); tAnim.Start(); };
    }

    static Stream? Res(string name) => Assembly.GetExecutingAssembly().GetManifestResourceStream(name);

    Bitmap? Image(string name)
    {
        if (images.TryGetValue(name, out var cached)) return cached;
        try
        {
            using var s = Res("assets/" + name + ".png");
            using var src = new Bitmap(s!);
            // Each image is copied into a premultiplied 32-bit bitmap; SourceCopy writes the
            // source pixels, alpha included, without blending them onto the empty target.
            var bmp = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(bmp);
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height));
            images[name] = bmp;
            return bmp;
        }
        catch
        {
            images[name] = null;
            return null;
        }
    }

    /// <summary>
    /// New embers start just above the panel at top - 2; with anywhere true, Y is random in [40,
    /// top). P is a random phase below 6.28.
    /// </summary>
    Ember NewEmber(bool anywhere) => new()
    {
        X = rnd.NextDouble() * W,
        Y = anywhere ? 40 + rnd.NextDouble() * (top - 40) : top - 2,
        V = 0.5 + rnd.NextDouble() * 1.2,
        P = rnd.NextDouble() * 6.28,
        R = 0.9 + rnd.NextDouble() * 1.1
    };

    void Animate()
    {
        for (var i = 0; i < embers.Count; i++)
        {
            var e = embers[i];
            e.Y -= e.V * 0.8; e.P += 0.07;
            // Embers that rise above y 30 are replaced by a fresh one at the panel edge, so the
            // count stays at 30.
            if (e.Y < 30) embers[i] = NewEmber(false);
        }
        if (eyes.Count > 0)
        {
            // b swings 0 → 1 → 0 over EyePeriod (3.2 s) of wall-clock time; with 5 frames and b =
            // 0.5 the index is round(0.5 · 4) = 2.
            var b = 0.5 - 0.5 * Math.Cos(Clock.Unix * 2 * Math.PI / Cfg.EyePeriod);
            eyeI = (int)Math.Round(b * (eyes.Count - 1));
        }
        Invalidate();
    }

    void Button(string key, string label, int x, int y, int w, int h, Action cmd, bool primary = false, string[]? states = null)
    {
        // Image triples are normal, hover, disabled.
        states ??= primary ? ["btn_play", "btn_play_h", "btn_play_d"] : ["btn_sec", "btn_sec_h", "btn_sec"];
        var bitmaps = states.Select(Image).ToArray();
        var cx = x + w / 2; var cy = y + h / 2;
        // When the normal image exists its size replaces w and h, still centred on the given
        // rectangle's midpoint.
        var size = bitmaps[0]?.Size ?? new Size(w, h);
        var btn = new Btn
        {
            Label = label, Cmd = cmd, Imgs = bitmaps!, Primary = primary, Cx = cx, Cy = cy,
            Font = primary ? fPrimary : fSec,
            Box = new Rectangle(cx - size.Width / 2, cy - size.Height / 2, size.Width, size.Height)
        };
        buttons[key] = btn;
        order.Add(btn);
    }

    Btn? At(Point p)
    {
        // Searches from the last added button so it wins where boxes overlap.
        for (var i = order.Count - 1; i >= 0; i--)
            if (order[i].Box.Contains(p)) return order[i];
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hit = At(e.Location);
        foreach (var b in order) b.Hover = b == hit;
        // Hover is tracked for disabled buttons too, but only enabled ones show the hand cursor.
        Cursor = hit is { On: true } ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        foreach (var b in order) b.Hover = false;
        Cursor = Cursors.Default;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        var hit = At(e.Location);
        if (hit is { On: true }) hit.Cmd();
    }

    void Enable(string key, bool on)
    {
        var b = buttons[key]; b.On = on;
        // Updates the cursor at once if the pointer is already resting on the button.
        if (b.Hover) Cursor = on ? Cursors.Hand : Cursors.Default;
    }

    static void Draw(Graphics g, Bitmap? b, int x, int y)
    { if (b is not null) g.DrawImage(b, new Rectangle(x, y, b.Width, b.Height)); }

    static void Txt(Graphics g, string text, Font f, Color c, int x, int y, TextFormatFlags align)
    {
        if (string.IsNullOrEmpty(text)) return;
        // A 2000-wide, 60-tall box is built around the anchor so x is the left edge, right edge or
        // centre, and y is the vertical centre.
        var rect = align.HasFlag(TextFormatFlags.Right) ? new Rectangle(x - 2000, y - 30, 2000, 60)
            : align.HasFlag(TextFormatFlags.HorizontalCenter) ? new Rectangle(x - 1000, y - 30, 2000, 60)
            : new Rectangle(x, y - 30, 2000, 60);
        TextRenderer.DrawText(g, text, f, rect, c, align | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
            | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Opaque: nothing was erased, so every pixel is painted here.
        g.Clear(Bg);
        Draw(g, bg, 0, 0);
        if (eyes.Count > 0) Draw(g, eyes[eyeI], eyePos.X, eyePos.Y);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        foreach (var m in embers)
        {
            // P cycles each ember through the colours, bright to dim and back.
            var c = emberBrush[(int)Math.Round((Math.Sin(m.P) + 1) / 2 * (emberBrush.Length - 1))];
            g.FillEllipse(c, (float)(m.X - m.R), (float)(m.Y - m.R), (float)(2 * m.R), (float)(2 * m.R));
        }
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

        // The bar fills up to barFrac; the rest is covered.
        int fx = bx0 + (int)((bx1 - bx0) * Math.Max(0, Math.Min(1, barFrac))), bh = by1 - by0;
        var fire = Image("bar_fire");
        if (fx > bx0)
        {
            // The fire image is cropped rather than stretched, unless the filled part is wider
            // than the image, in which case the whole image is stretched to fit.
            if (fire is not null) g.DrawImage(fire, new Rectangle(bx0, by0, fx - bx0, bh),
                new Rectangle(0, 0, Math.Min(fx - bx0, fire.Width), fire.Height), GraphicsUnit.Pixel);
            else using (var fill = new SolidBrush(CopperL)) g.FillRectangle(fill, bx0, by0, fx - bx0, bh);
        }
        g.FillRectangle(barCover, fx, by0, bx1 - fx, bh);
        g.DrawRectangle(barLine, bx0, by0, bx1 - bx0, bh);
        Txt(g, stText, fSt, stColor, bx0, by0 - 16, TextFormatFlags.Left);
        Txt(g, spText, fSp, Muted, bx1, by0 - 16, TextFormatFlags.Right);
        Txt(g, verText, fVer, Dim, W - 16, 16, TextFormatFlags.Right);

        foreach (var b in order)
        {
            // Images are normal, hover, disabled.
            var img = b.Imgs.Length < 3 ? null : !b.On ? b.Imgs[2] : b.Hover ? b.Imgs[1] : b.Imgs[0];
            if (img is not null) Draw(g, img, b.Box.X, b.Box.Y);
            else using (var pen = new Pen(!b.On ? Dim : b.Hover ? CopperL : Muted)) g.DrawRectangle(pen, b.Box);
            // Labels on the primary button's image are dark; elsewhere they turn copper on hover.
            var c = !b.On ? Dim : b.Primary && img is not null ? Dark : b.Hover ? CopperL : TextC;
            Txt(g, b.Label, b.Font, c, b.Cx, b.Cy, TextFormatFlags.HorizontalCenter);
        }
    }

    void Pump()
    {
        // All queued actions run in order; one that throws is logged and the rest still run.
        while (q.TryDequeue(out var act))
        {
            try { act(); } catch (Exception e) { Log.Write("Fenster: " + e); }
        }
        // net is 0 while idle. Once more than 4 s pass without FileProgress, the speed text is
        // replaced. net is read once, since the worker may set it to 0 in between.
        var n = net;
        // The next FileProgress call queues fresh speed text, which overwrites this.
        if (n != 0 && Clock.Now - n > 4) spText = L[15];
    }

    // IUi: Callable from any thread; work is delivered through a queue.
    public void Status(string text, bool error = false)
        => q.Enqueue(() => { stText = text; stColor = error ? Err : TextC; });

    /// <summary>
    /// A null speed leaves the previous speed text in place.
    /// </summary>
    public void Progress(double frac, string? speed = null)
        => q.Enqueue(() => { barFrac = frac; if (speed is not null) spText = speed; });

    /// <summary>
    /// Math.Max(1, total) avoids division by zero; got 1.5e9 of 3e9 at 42 MB/s gives 0.5 and "1.50
    /// / 3.00 GB   42.0 MB/s". net is set directly, outside the queue.
    /// </summary>
    public void FileProgress(long got, long total, double mbps)
    {
        net = Clock.Now;
        Progress((double)got / Math.Max(1, total), Texts.Fmt("%.2f / %.2f GB   %.1f MB/s", got / 1e9, total / 1e9, mbps));
    }

    /// <summary>
    /// Setting net to 0 switches off Pump's stall check.
    /// </summary>
    public void Idle() => net = 0;
    public void Version(string name) => q.Enqueue(() => verText = "Patch " + name);

    void Start()
    {
        // Restores the play label and command that RetryMode replaced, and keeps the button
        // disabled while the run is in progress.
        var btn = buttons["play"]; btn.Label = L[3]; btn.Cmd = Play; Enable("play", false);
        // A background thread does not keep the process alive on its own.
        new Thread(Work) { IsBackground = true, Name = "Patch" }.Start();
    }

    /// <summary>
    /// Runs on the worker thread, so every UI change is queued; launch is set before the closure
    /// that enables play is queued.
    /// </summary>
    void Work()
    {
        var patcher = new Patcher(this, bas);
        string msg;
        try
        {
            patcher.Run();
            launch = patcher.Launch;
            q.Enqueue(() => Enable("play", true));
            return;
        }
        catch (SelfUpdated) { Quit(); return; }
        catch (PatchError e)
        {
            Log.Write("Abbruch: " + e.Message);
            // A PatchError message is shown to the user as it stands; any other exception is
            // logged in full and replaced by the generic L[9] text.
            msg = e.Message;
        }
        catch (Exception e)
        {
            Log.Write("Unerwartet: " + e);
            msg = L[9];
        }
        // Idle comes first so Pump stops replacing the speed text; the error status is then queued
        // ahead of the switch to retry mode.
        Idle(); Status(msg, true); q.Enqueue(RetryMode);
    }

    void RetryMode()
    {
        var btn = buttons["play"]; btn.Label = L[10]; btn.Cmd = Start; Enable("play", true);
    }

    /// <summary>
    /// Runs on the UI thread from a click, so state is changed directly. The launch time is written
    /// in whole Unix seconds, and failure to write it is ignored.
    /// </summary>
    void Play()
    {
        try
        {
            Directory.CreateDirectory(Path.Combine(bas, "UserData"));
            File.WriteAllText(Path.Combine(bas, "UserData", "patcher_launch.txt"), ((long)Clock.Unix).ToString());
        }
        catch { }
        try
        {
            Process.Start(new ProcessStartInfo(Path.Combine(bas, launch))
            { WorkingDirectory = bas, UseShellExecute = false })?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Log.Write("Start fehlgeschlagen: " + e.GetType().Name + ": " + e.Message);
            stText = L[16]; stColor = Err; RetryMode();
            return;
        }
        // The game started, so the patcher exits.
        Quit();
    }

    /// <summary>
    /// Environment.Exit ends the process, the background patch thread included; closing the window
    /// also ends it this way.
    /// </summary>
    static void Quit() => Environment.Exit(0);
    protected override void OnFormClosing(FormClosingEventArgs e) { base.OnFormClosing(e); Quit(); }

    void Settings()
    {
        using var dlg = new SettingsForm(bas);
        if (Icon is not null) dlg.Icon = Icon;
        // The settings dialog is modal and blocks this window until it closes.
        dlg.ShowDialog(this);
    }

    static void Open(string url)
    {
        // Shell execution opens the URL in its default handler; failures are only logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { Log.Write("Browser: " + e.Message); }
    }
}
