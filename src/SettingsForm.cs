/*
 * Shows an owner-drawn settings dialog for the values in a metin2.cfg file found under the folder
 * passed to the constructor, and writes them back on save. The constructor reads the file into a
 * dictionary, builds a static backdrop bitmap, lists display modes from Windows and then maps the
 * stored values onto the widgets. FillModes must run before Apply, because Apply looks for strings
 * that FillModes put into the dropdown lists. The widgets are plain objects holding rectangles,
 * and the form paints them, hit-tests them and handles their input itself. The mouse handlers
 * share the hover, drag, open, scroll and hoverRow fields. Save merges the widget values into the
 * dictionary and rewrites the whole file, keeping keys the form does not show.
 */
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PelmeNex;

/// <summary>
/// Settings window: resolution, refresh rate, windowed mode, software cursor,
/// audio and graphics.
/// </summary>
internal sealed class SettingsForm : Form
{
    // Palette.
    static readonly Color Bg       = Color.FromArgb(18, 12, 9);
    static readonly Color Field    = Color.FromArgb(38, 26, 18);
    static readonly Color FieldH   = Color.FromArgb(66, 42, 26);
    static readonly Color Copper   = Color.FromArgb(176, 110, 52);
    static readonly Color CopperL  = Color.FromArgb(222, 164, 96);
    static readonly Color Bone     = Color.FromArgb(232, 220, 198);
    static readonly Color Dim      = Color.FromArgb(150, 132, 112);

    /// <summary>
    /// W and H give both the client size and the size of the backdrop bitmap, so the backdrop is
    /// painted one to one.
    /// </summary>
    const int W = 720, H = 470, Lx = 30, Cx = 172, Cw = 212;
    const int Rows = 8, RowH = 24; // visible rows of an open dropdown list
    /// <summary>
    /// The source rectangle becomes (170, 0, 720, 470), so a 720-pixel-wide slice of the image
    /// starting at x 170 is drawn without scaling.
    /// </summary>
    const int SrcX = 170;         // x offset of the backdrop's crop

    /// <summary>A dropdown: a button that opens its list, drawn by us.</summary>
    sealed class Drop
    {
        public string Label = "";
        /// <summary>
        /// An index outside Items yields an empty string instead of throwing, for example Index 0
        /// on an empty list.
        /// </summary>
        public string Text => Index >= 0 && Index < Items.Count ? Items[Index] : "";
        public List<string> Items = new();
        public Rectangle Box;
        /// <summary>
        /// Apply sets this to IndexOf clamped at 0, so a stored value that is not in the list
        /// selects the first item.
        /// </summary>
        public int Index;
    }

    /// <summary>
    /// With a null device name, the call enumerates modes of the current display and returns false
    /// once modeNum passes the last mode, which ends the FillModes loop.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

    readonly string path;
    /// <summary>
    /// Keys are stored upper-cased and values trimmed, and every key from the file is kept so Save
    /// can write back the ones the form does not edit.
    /// </summary>
    Dictionary<string, string> cfg = new();
    readonly Font fText = new("Segoe UI", 9.5f), fSmall = new("Segoe UI", 8f),
                  fTitle = new("Georgia", 17, FontStyle.Bold), fSub = new("Georgia", 10, FontStyle.Italic),
                  fBtn = new("Georgia", 10, FontStyle.Bold);

    /// <summary>
    /// Rows stack downward from y 96, and each later Box adds the gaps before it, so the windowed
    /// tick sits at y 96+36+46 = 178.
    /// </summary>
    readonly Drop cbRes = new() { Label = "Auflösung", Box = new Rectangle(Cx, 96, Cw, 28) };
    readonly Drop cbFreq = new() { Label = "Bildwiederholrate", Box = new Rectangle(Cx, 96 + 36, Cw, 28) };
    readonly Tick chkWindowed = new() { Label = "Fenstermodus", Box = new Rectangle(Cx, 96 + 36 + 46, Cw, 22) };
    readonly Tick chkCursor = new() { Label = "Software-Cursor", Box = new Rectangle(Cx, 96 + 36 + 46 + 26, Cw, 22) };
    /// <summary>
    /// Music runs 0 to 100 here but is stored in the file as a fraction from 0.0 to 1.0.
    /// </summary>
    readonly Bar tbMusic = new() { Label = "Musik", Min = 0, Max = 100, Box = new Rectangle(Cx, 96 + 36 + 46 + 26 + 36, 176, 22) };
    readonly Bar tbVoice = new() { Label = "Effekte", Min = 0, Max = 5, Box = new Rectangle(Cx, 96 + 36 + 46 + 26 + 36 + 30, 176, 22) };
    readonly Bar tbGamma = new() { Label = "Gamma", Min = 1, Max = 5, Box = new Rectangle(Cx, 96 + 36 + 46 + 26 + 36 + 60, 176, 22) };
    readonly Bar tbVisibility = new() { Label = "Sichtweite", Min = 1, Max = 3, Box = new Rectangle(Cx, 96 + 36 + 46 + 26 + 36 + 90, 176, 22) };
    readonly List<Knob> knobs = new();

    /// <summary>
    /// The backdrop is composed once in the constructor and painted unscaled on every OnPaint.
    /// </summary>
    readonly Bitmap back;
    /// <summary>
    /// These are null when the embedded image is missing, and the painting code then falls back to
    /// plain shapes.
    /// </summary>
    readonly Bitmap? fire;
    readonly Bitmap? btn, btnH;
    readonly List<Bitmap> eyes = new();
    readonly Point eyePos = new(457, 16);
    /// <summary>
    /// The timer sets this frame index into eyes, and OnPaint reads it.
    /// </summary>
    int eyeI;

    sealed class Tick
    {
        public string Label = "";
        public Rectangle Box;
        public bool On;
    }

    /// <summary>A slider you can drag; the value is a number.</summary>
    sealed class Bar
    {
        public string Label = "";
        public Rectangle Box;
        public int Min, Max, Value;
    }

    /// <summary>An action button cut into the parchment, like the main ones.</summary>
    sealed class Knob
    {
        public string Label = "";
        public Rectangle Box;
        public Action Cmd = () => { };
    }

    /// <summary>
    /// Reads the embedded resource "assets/&lt;name&gt;.png" and returns null if it is missing or
    /// is not a valid image; new Bitmap reports a bad image with ArgumentException.
    /// </summary>
    static Bitmap? Load(string name)
    {
        try
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("assets/" + name + ".png");
            if (s == null) return null;
            using var img = new Bitmap(s);
            // Both the stream and the first bitmap are disposed by their using statements, so only
            // the copy leaves this method.
            return new Bitmap(img); // copy off the stream
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// The 60 ms tick drives only the eye animation.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 60 };

    public SettingsForm(string bas)
    {
        Text = "Taltevel - Einstellungen";
        ClientSize = new Size(W, H);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        BackColor = Bg;
        ForeColor = Bone;
        Font = fText;
        KeyPreview = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.UserPaint, true);

        // LoadCfg must run before FillModes and Apply, because both read the dictionary through
        // Get.
        path = Path.Combine(bas, "metin2.cfg");
        LoadCfg();
        back = Backdrop();
        fire = Load("bar_fire");
        btn = Load("btn_sec");
        btnH = Load("btn_sec_h");
        // Loads eyes_0, eyes_1 and so on, stopping at the first index that has no resource.
        for (int i = 0; Load("eyes_" + i) is { } f; i++) eyes.Add(f);
        timer.Tick += (s, e) =>
        {
            if (eyes.Count == 0) return;
            // Ease in and out: the head turns, holds, and turns back.
            int k = (int)Math.Round((0.5 - 0.5 * Math.Cos(Clock.Unix * 2 * Math.PI / Cfg.EyePeriod))
                                    * (eyes.Count - 1));
            // Only the eye rectangle is repainted, sized from the first frame, and only when the
            // frame actually changes.
            if (k != eyeI) { eyeI = k; Invalidate(new Rectangle(eyePos, eyes[0].Size)); }
        };
        timer.Start();
        // The two boxes overlap (x 15–209 and 195–389), but hit testing shrinks each by 14 pixels,
        // to x 29–195 and 209–375, so clicks never hit both.
        knobs.Add(new Knob { Label = "Speichern", Box = new Rectangle(15, 404, 194, 64), Cmd = Ok });
        knobs.Add(new Knob { Label = "Abbrechen", Box = new Rectangle(195, 404, 194, 64), Cmd = Close });
        FillModes();
        Apply();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            timer.Dispose();
            // Optional bitmaps may be null, so the null-conditional call skips them.
            foreach (var d in new IDisposable?[] { fText, fSmall, fTitle, fSub, fBtn, back, fire, btn, btnH }.Concat(eyes)) d?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>The patcher's backdrop, dimmed, with the title set into the left.</summary>
    Bitmap Backdrop()
    {
        var bmp = new Bitmap(W, H);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Bg);
        using (var bg = Load("patcher_bg"))
        if (bg != null) g.DrawImage(bg, new Rectangle(0, 0, W, H),
            new Rectangle(SrcX, 0, W, H), GraphicsUnit.Pixel);
        using var veil = new SolidBrush(Color.FromArgb(252, Bg));
        g.FillRectangle(veil, 0, 0, 400, H);
        using (var fade = new LinearGradientBrush(new Rectangle(400, 0, 56, H),
                   Color.FromArgb(252, Bg), Color.FromArgb(0, Bg), 0f))
            g.FillRectangle(fade, 400, 0, 56, H);
        Txt(g, "EINSTELLUNGEN", fTitle, CopperL, Lx, 36, extra: TextFormatFlags.Left);
        Txt(g, "Grafik & Ton", fSub, Copper, Lx + 2, 64, extra: TextFormatFlags.Left);
        using (var rule = new Pen(Color.FromArgb(150, Copper)))
            g.DrawLine(rule, Lx, 82, 384, 82);
        Diamond(g, 207, 82, 4, CopperL);
        return bmp;
    }

    /// <summary>
    /// cy is the vertical centre of the text, because the text box runs 28 pixels high from cy−14.
    /// </summary>
    static void Txt(Graphics g, string t, Font f, Color c, int x, int cy,
                    TextFormatFlags extra = TextFormatFlags.Left, int w = 400)
        => TextRenderer.DrawText(g, t, f, new Rectangle(x, cy - 14, w, 28), c,
            extra | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

    /// <summary>
    /// Switches to anti-aliasing only for this polygon and restores the caller's smoothing mode
    /// afterwards.
    /// </summary>
    static void Diamond(Graphics g, int x, int y, int r, Color c)
    {
        using var br = new SolidBrush(c);
        var sm = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.FillPolygon(br, new[] { new Point(x, y - r), new Point(x + r, y),
                                  new Point(x, y + r), new Point(x - r, y) });
        g.SmoothingMode = sm;
    }

    /// <summary>
    /// The open list is painted last so it covers the controls below its dropdown.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.DrawImageUnscaled(back, 0, 0);
        if (eyes.Count > 0) // the screen's guardian, turning on the timer
            g.DrawImage(eyes[eyeI], new Rectangle(eyePos, eyes[eyeI].Size));

        foreach (var d in new[] { cbRes, cbFreq })
            PaintDrop(g, d);
        if (chkWindowed.On) // frequency applies to Vollbild only, and says so
            Txt(g, "Hz wirkt nur im Vollbild", fSmall, Dim, Cx, cbFreq.Box.Bottom + 9);
        Txt(g, "Anzeige", fText, Bone, Lx, chkWindowed.Box.Y + 11);
        foreach (var c in new[] { chkWindowed, chkCursor })
            PaintTick(g, c);
        foreach (var b in new[] { tbMusic, tbVoice, tbGamma, tbVisibility })
            PaintBar(g, b);
        foreach (var k in knobs)
        {
            // hover holds the widget object itself, so comparing references picks out the
            // highlighted button.
            var img = hover == k ? btnH : btn;
            if (img != null) g.DrawImage(img, k.Box);
            else using (var pen = new Pen(Copper)) g.DrawRectangle(pen,
                     Rectangle.Inflate(k.Box, -14, -14));
            Txt(g, k.Label, fBtn, hover == k ? Color.White : Bone, k.Box.X,
                k.Box.Y + k.Box.Height / 2, TextFormatFlags.HorizontalCenter, k.Box.Width);
        }
        if (open != null) PaintList(g);
    }

    /// <summary>
    /// A dropdown is highlighted while the pointer is on it and also while its list is open.
    /// </summary>
    void PaintDrop(Graphics g, Drop d)
    {
        Txt(g, d.Label, fText, Bone, Lx, d.Box.Y + 14);
        bool on = hover == d || open == d;
        using (var b = new SolidBrush(on ? FieldH : Field)) g.FillRectangle(b, d.Box);
        using (var p = new Pen(on ? CopperL : Copper)) g.DrawRectangle(p, d.Box);
        Txt(g, d.Text, fText, Bone, d.Box.X + 10, d.Box.Y + 14, w: d.Box.Width - Lx);
        // The arrow that opens the list, kept small.
        int px = d.Box.Right - 16, py = d.Box.Y + d.Box.Height / 2 - 2;
        using (var arrow = new SolidBrush(CopperL))
            g.FillPolygon(arrow, new[] { new Point(px - 5, py), new Point(px + 5, py),
                                         new Point(px, py + 6) });
    }

    /// <summary>
    /// Needs open to be non-null; the height is min(8, count) × 24 + 2, so 3 items give 74 pixels
    /// and 20 items give 194.
    /// </summary>
    Rectangle ListBox()
    {
        int n = Math.Min(Rows, open!.Items.Count);
        return new Rectangle(open.Box.X, open.Box.Bottom + 1, open.Box.Width, n * RowH + 2);
    }

    /// <summary>
    /// Row k shows item scroll+k, which stays in range because OpenList and the wheel handler keep
    /// scroll between 0 and Count−Rows.
    /// </summary>
    void PaintList(Graphics g)
    {
        var box = ListBox();
        using (var bd = new SolidBrush(Color.FromArgb(26, 17, 12)))
            g.FillRectangle(bd, box);
        for (int k = 0; k < Math.Min(Rows, open!.Items.Count); k++)
        {
            int i = scroll + k;
            var row = new Rectangle(box.X + 1, box.Y + 1 + k * RowH, box.Width - 1, RowH);
            if (k == hoverRow)
                using (var b = new SolidBrush(FieldH)) g.FillRectangle(b, row);
            Txt(g, open.Items[i], fText, i == open.Index ? CopperL : Bone, row.X + 9,
                row.Y + 12, w: row.Width - 20);
        }
        if (open.Items.Count > Rows) // a thin track showing where we are
        {
            // The thumb height is proportional to the visible share but at least 16; with 20 items
            // and a box 194 high it is 194 × 8 / 20 = 77, and at scroll 6 of 12 it sits (194−77) ×
            // 6 / 12 = 58 pixels down.
            int h = Math.Max(16, box.Height * Rows / open.Items.Count);
            int y = box.Y + (box.Height - h) * scroll / (open.Items.Count - Rows);
            using var b = new SolidBrush(Copper);
            g.FillRectangle(b, box.Right - 4, y, 3, h);
        }
        using (var p = new Pen(CopperL)) g.DrawRectangle(p, box);
    }

    void PaintTick(Graphics g, Tick c)
    {
        var cb = new Rectangle(c.Box.X, c.Box.Y + 3, 16, 16);
        using (var b = new SolidBrush(hover == c ? FieldH : Field)) g.FillRectangle(b, cb);
        using (var p = new Pen(hover == c ? CopperL : Copper)) g.DrawRectangle(p, cb);
        if (c.On) Diamond(g, cb.X + 8, cb.Y + 8, 5, CopperL);
        Txt(g, c.Label, fText, Bone, c.Box.X + 26, c.Box.Y + 11);
    }

    /// <summary>
    /// Draws the label, the trough, a fill up to the knob, the knob diamond and the value to the
    /// right of the track.
    /// </summary>
    void PaintBar(Graphics g, Bar b)
    {
        int cy = b.Box.Y + 11;
        int x0 = b.Box.X, w = b.Box.Width;
        // The pixel offset of the knob; the long keeps the product from overflowing and Max(1, …)
        // prevents division by zero. For gamma 3 in 1..5 on 176 pixels it is 2 × 176 / 4 = 88.
        int knob = (int)((long)(b.Value - b.Min) * w / Math.Max(1, b.Max - b.Min));
        Txt(g, b.Label, fText, Bone, Lx, cy);
        var track = new Rectangle(x0, cy - 3, w, 6);
        using (var trough = new SolidBrush(Field)) g.FillRectangle(trough, track);
        if (knob > 0) // the way filled up in live fire
        {
            // Takes the leftmost knob pixels of the fire image from its row 3 onward, so the fill
            // reveals more of the image as the value rises.
            if (fire != null) g.DrawImage(fire, new Rectangle(x0, cy - 3, knob, 6),
                                          new Rectangle(0, 3, knob, 6), GraphicsUnit.Pixel);
            else using (var fill = new SolidBrush(Copper)) g.FillRectangle(fill, x0, cy - 3, knob, 6);
        }
        using (var edge = new Pen(Color.FromArgb(120, Copper))) g.DrawRectangle(edge, track);
        Diamond(g, x0 + knob, cy, hover == b || drag == b ? 9 : 7, CopperL);
        Txt(g, b.Value.ToString(), fText, CopperL, b.Box.Right + 8, cy,
            TextFormatFlags.Right, 28);
    }

    /// <summary>
    /// Returns the first widget whose area holds the point, checking dropdowns, ticks, bars and
    /// then buttons. Bars are widened 8 pixels on each side so the knob at either end can be
    /// grabbed.
    /// </summary>
    object? At(Point p)
    {
        foreach (var d in new[] { cbRes, cbFreq })
            if (d.Box.Contains(p)) return d;
        foreach (var c in new[] { chkWindowed, chkCursor })
            if (c.Box.Contains(p)) return c;
        foreach (var b in new[] { tbMusic, tbVoice, tbGamma, tbVisibility })
            if (Rectangle.Inflate(b.Box, 8, 0).Contains(p)) return b;
        foreach (var k in knobs)
            if (Rectangle.Inflate(k.Box, -14, -14).Contains(p)) return k;
        return null;
    }

    /// <summary>
    /// The bar being dragged, set on mouse down and cleared on mouse up.
    /// </summary>
    Bar? drag;
    object? hover;

    /// <summary>
    /// Maps a pixel x to the nearest value and clamps it, so dragging past either end stays in
    /// range. For visibility 1..3 on 176 pixels, 100 pixels in gives 1 + round(100 × 2 / 176) = 2.
    /// </summary>
    void SetBar(Bar b, int x)
    {
        int v = b.Min + (int)Math.Round((double)(x - b.Box.X) * (b.Max - b.Min) / b.Box.Width);
        b.Value = Math.Max(b.Min, Math.Min(b.Max, v));
        Invalidate();
    }

    /// <summary>
    /// hoverRow is −1 when no list row is under the pointer; scroll is the index of the first
    /// visible item.
    /// </summary>
    int hoverRow = -1, scroll;
    Drop? open;

    /// <summary>
    /// Tries to put the selected item in the middle. For 20 items at index 18 it gives min(14, 12)
    /// = 12, and with fewer than 8 items the negative upper bound collapses to 0.
    /// </summary>
    void OpenList(Drop d)
    {
        open = d;
        hoverRow = -1;
        scroll = Math.Max(0, Math.Min(d.Index - Rows / 2, d.Items.Count - Rows));
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // While a list is open, any left click closes it without reaching other widgets, and only
        // a click inside the list changes the selection.
        if (open != null) // a list is showing: choose a row, or fall back
        {
            var box = ListBox();
            if (box.Contains(e.Location))
                open.Index = Math.Min(open.Items.Count - 1,
                    scroll + Math.Min(Rows - 1, (e.Y - box.Y - 1) / RowH));
            open = null;
            Invalidate();
            return;
        }
        switch (At(e.Location))
        {
            case Drop d:
                OpenList(d);
                break;
            case Tick c:
                c.On = !c.On;
                Invalidate();
                break;
            case Bar b:
                drag = b;
                // Capture keeps move events coming while the pointer leaves the form during a
                // drag.
                Capture = true;
                SetBar(b, e.X);
                break;
            case Knob k:
                k.Cmd();
                break;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // A drag takes priority, and an open list stops hover tracking for the other widgets.
        if (drag is { } b) { SetBar(b, e.X); return; }
        if (open != null)
        {
            var box = ListBox();
            int k = box.Contains(e.Location) ? Math.Min(Rows - 1, (e.Y - box.Y - 1) / RowH) : -1;
            if (k != hoverRow) { hoverRow = k; Invalidate(); }
            return;
        }
        var h = At(e.Location);
        // The hand cursor and the repaint change only when the widget under the pointer changes.
        if (h != hover) { hover = h; Cursor = h != null ? Cursors.Hand : Cursors.Default; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Any button release ends a drag.
        drag = null;
        Capture = false;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (open == null) return;
        // Each wheel event moves one item in the direction of Delta, whatever its size, clamped
        // like OpenList.
        scroll = Math.Max(0, Math.Min(scroll + (e.Delta > 0 ? -1 : 1), open.Items.Count - Rows));
        Invalidate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // KeyPreview is set in the constructor, so the form receives Escape even though it has no
        // child controls.
        if (e.KeyCode != Keys.Escape) return;
        if (open != null) { open = null; Invalidate(); } // close the list first
        else Close();
    }

    /// <summary>
    /// A mode is packed as width × 100000 + height, so the sorted set orders by width then height
    /// and drops duplicates; 1920×1080 becomes 192000001080. Only modes with at least 32 bits per
    /// pixel and at least 1024×600 are kept, and refresh rates are gathered across all of them, not
    /// per resolution.
    /// </summary>
    void FillModes()
    {
        var modes = new SortedSet<long>();
        var hz = new SortedSet<int>();
        var dm = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
        for (int i = 0; EnumDisplaySettings(null, i, ref dm); i++)
            if (dm.dmBitsPerPel >= 32 && dm.dmPelsWidth >= 1024 && dm.dmPelsHeight >= 600)
            { modes.Add(dm.dmPelsWidth * 100000L + dm.dmPelsHeight); hz.Add(dm.dmDisplayFrequency); }
        if (modes.Count == 0) { modes.Add(1280 * 100000L + 720); modes.Add(1920 * 100000L + 1080); }
        if (hz.Count == 0) hz.Add(60);
        // Keep the current setting selectable even if Windows can't list it.
        if (int.TryParse(Get("WIDTH"), out int cw) && int.TryParse(Get("HEIGHT"), out int ch) && cw > 0 && ch > 0)
            modes.Add(cw * 100000L + ch);
        if (int.TryParse(Get("FREQUENCY"), out int cf) && cf > 0) hz.Add(cf);
        // Division and remainder unpack the code, for example 192000001080 gives 1920 and 1080.
        // The "W x H" format must match both Apply's lookup and Save's split on 'x'.
        foreach (long m in modes) cbRes.Items.Add($"{m / 100000} x {m % 100000}");
        foreach (int f in hz) cbFreq.Items.Add($"{f} Hz");
    }

    string Get(string k, string d = "") => cfg.TryGetValue(k, out var v) ? v : d;

    void Apply()
    {
        // These defaults match only when the same strings exist in the lists; otherwise the first
        // item is chosen.
        string res = $"{Get("WIDTH", "1280")} x {Get("HEIGHT", "720")}";
        cbRes.Index = Math.Max(0, cbRes.Items.IndexOf(res));
        string fq = $"{Get("FREQUENCY", "60")} Hz";
        cbFreq.Index = Math.Max(0, cbFreq.Items.IndexOf(fq));
        chkWindowed.On = Get("WINDOWED", "1") != "0";
        chkCursor.On = Get("SOFTWARE_CURSOR", "0") != "0";
        // If parsing fails, mv stays 0, so an unreadable music volume shows as 0; "0.450" shows as
        // 45.
        double mv; double.TryParse(Get("MUSIC_VOLUME", "1"), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out mv);
        tbMusic.Value = Math.Max(0, Math.Min(100, (int)Math.Round(mv * 100)));
        tbVoice.Value = Clamp(Get("VOICE_VOLUME", "5"), 0, 5);
        tbGamma.Value = Clamp(Get("GAMMA", "3"), 1, 5);
        tbVisibility.Value = Clamp(Get("VISIBILITY", "3"), 1, 3);
    }

    /// <summary>
    /// A string that does not parse gives 0 and is then raised to lo, so gamma "abc" becomes 1.
    /// </summary>
    static int Clamp(string s, int lo, int hi)
    { int.TryParse(s, out int v); return Math.Max(lo, Math.Min(hi, v)); }

    void LoadCfg()
    {
        if (!File.Exists(path)) return;
        foreach (string ln in File.ReadAllLines(path))
        {
            // Each line splits at its first run of spaces or tabs; lines with no value are
            // ignored, and a repeated key keeps its last value.
            var kv = ln.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (kv.Length == 2) cfg[kv[0].ToUpperInvariant()] = kv[1].Trim();
        }
    }

    void Save()
    {
        // "1920 x 1080" splits into "1920 " and " 1080", which are trimmed below, and "60 Hz"
        // becomes "60".
        var res = cbRes.Text.Split('x');
        var hz = cbFreq.Text.Split(' ')[0];
        // Write what we can, keeping every key this form doesn't know.
        cfg["WIDTH"] = res[0].Trim();
        cfg["HEIGHT"] = res[1].Trim();
        cfg["BPP"] = "32";
        cfg["FREQUENCY"] = hz;
        cfg["SOFTWARE_CURSOR"] = chkCursor.On ? "1" : "0";
        cfg["WINDOWED"] = chkWindowed.On ? "1" : "0";
        // The slider value becomes a three-decimal fraction with an invariant dot, so 45 is
        // written as "0.450".
        cfg["MUSIC_VOLUME"] = (tbMusic.Value / 100.0).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        cfg["VOICE_VOLUME"] = tbVoice.Value.ToString();
        cfg["GAMMA"] = tbGamma.Value.ToString();
        cfg["VISIBILITY"] = tbVisibility.Value.ToString();
        // Defaults so a fresh file still names the keys the game reads.
        var order = new[] { "WIDTH", "HEIGHT", "BPP", "FREQUENCY", "SOFTWARE_CURSOR",
            "OBJECT_CULLING", "VISIBILITY", "MUSIC_VOLUME", "VOICE_VOLUME", "GAMMA",
            "DECOMPRESSED_TEXTURE", "WINDOWED", "USE_DEFAULT_IME", "SOFTWARE_TILING" };
        var defs = new Dictionary<string, string> { ["OBJECT_CULLING"] = "1",
            ["DECOMPRESSED_TEXTURE"] = "0", ["USE_DEFAULT_IME"] = "0", ["SOFTWARE_TILING"] = "0" };
        var lines = new List<string>();
        // Known keys come first in this fixed order, each taking its value from cfg, else from
        // defs, else "0".
        foreach (string k in order) lines.Add($"{k} {Get(k, defs.GetValueOrDefault(k, "0"))}");
        foreach (var kv in cfg) if (Array.IndexOf(order, kv.Key) < 0) lines.Add($"{kv.Key} {kv.Value}");
        // The whole file is overwritten with the rebuilt lines.
        File.WriteAllLines(path, lines);
    }

    void Ok()
    {
        // Only I/O and access errors are logged, and the form closes either way; any other
        // exception propagates.
        try { Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Log.Write("metin2.cfg: " + ex.Message); }
        Close();
    }

    /// <summary>
    /// Mirrors the ANSI Win32 DEVMODE with the display members of its unions; FillModes sets dmSize
    /// before the first enumeration call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2;
        public int dmPanningWidth, dmPanningHeight;
    }
}
