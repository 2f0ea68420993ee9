using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace FlightKit.Desktop;

/// <summary>
/// Colours, fonts and control factories of the dark interface, so every page looks the same.
/// </summary>
internal static class Theme
{
    // ---- colours: a dark slate interface with an amber accent. The boarding-pass stub is
    // drawn in a fixed deeper amber (224, 152, 0), so Accent is a lighter, warmer amber that
    // reads as a sibling of it rather than a clash.
    public static readonly Color Background = Color.FromArgb(22, 24, 29);
    public static readonly Color Surface = Color.FromArgb(31, 34, 41);
    public static readonly Color SurfaceAlt = Color.FromArgb(39, 43, 52);
    public static readonly Color SurfaceHigh = Color.FromArgb(43, 47, 57);
    public static readonly Color Border = Color.FromArgb(56, 61, 73);
    public static readonly Color Text = Color.FromArgb(236, 238, 242);
    public static readonly Color TextMuted = Color.FromArgb(141, 148, 162);
    public static readonly Color TextSoft = Color.FromArgb(196, 201, 211);
    public static readonly Color Accent = Color.FromArgb(245, 166, 35);
    public static readonly Color AccentLight = Color.FromArgb(255, 199, 102);
    public static readonly Color OnAccent = Color.FromArgb(28, 22, 10);
    public static readonly Color Green = Color.FromArgb(88, 200, 128);
    public static readonly Color Warning = Color.FromArgb(255, 138, 76);
    public static readonly Color Danger = Color.FromArgb(240, 92, 92);
    public static readonly Color Paper = Color.FromArgb(250, 249, 245);
    public static readonly Color Ink = Color.FromArgb(28, 30, 36);
    public static readonly Color InkMuted = Color.FromArgb(112, 116, 126);
    public static readonly Color Flap = Color.FromArgb(22, 22, 25);

    // Input fields sit darker than the card they are on, like wells in the surface.
    private static readonly Color Field = Color.FromArgb(24, 26, 32);

    // ---- fonts. DejaVu ships with Mono on Debian; Segoe UI and Consolas cover Windows. A family
    // that is not installed would silently become the default sans serif, so the first installed
    // one is picked explicitly. These must stay above the fonts that use them: static fields are
    // initialised in textual order.
    private static readonly string SansFamily = Pick("DejaVu Sans", "Segoe UI");
    private static readonly string MonoFamily = Pick("DejaVu Sans Mono", "Consolas", "Courier New");
    private static readonly Dictionary<(string, float, FontStyle), Font> Fonts = [];

    public static readonly Font Title = Get(SansFamily, 26f, FontStyle.Bold);
    public static readonly Font Subtitle = Get(SansFamily, 10f, FontStyle.Regular);
    public static readonly Font Section = Get(SansFamily, 12.5f, FontStyle.Bold);
    public static readonly Font Medium = Get(SansFamily, 11.5f, FontStyle.Regular);
    public static readonly Font Body = Get(SansFamily, 10f, FontStyle.Regular);
    public static readonly Font BodyBold = Get(SansFamily, 10f, FontStyle.Bold);
    public static readonly Font Small = Get(SansFamily, 8.5f, FontStyle.Regular);
    public static readonly Font SmallBold = Get(SansFamily, 8f, FontStyle.Bold);
    public static readonly Font Value = Get(SansFamily, 11f, FontStyle.Regular);
    public static readonly Font Mono = Get(MonoFamily, 9.5f, FontStyle.Regular);
    public static readonly Font Huge = Get(SansFamily, 36f, FontStyle.Bold);

    /// <summary>A bold large font, e.g. for amounts and tile values.</summary>
    public static Font Display(float size) => Get(SansFamily, size, FontStyle.Bold);

    /// <summary>A bold monospaced font for the split-flap board letters.</summary>
    public static Font Board(float size) => Get(MonoFamily, size, FontStyle.Bold);

    // Fonts are GDI objects; sharing one per family, size and style keeps repeated requests
    // (a tile per layout, a board per page) from leaking new ones.
    private static Font Get(string family, float size, FontStyle style)
    {
        lock (Fonts)
        {
            if (!Fonts.TryGetValue((family, size, style), out var font))
                Fonts[(family, size, style)] = font = new Font(family, size, style, GraphicsUnit.Point);
            return font;
        }
    }

    private static string Pick(params string[] names)
    {
        try
        {
            using var installed = new InstalledFontCollection();
            var families = new HashSet<string>(installed.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            foreach (var name in names)
                if (families.Contains(name)) return name;
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException) { /* no font list: use the default below */ }

        return SystemFonts.DefaultFont.FontFamily.Name;
    }

    // ---- factories

    public static Label MakeLabel(string text, Font font, Color color) => new()
    {
        Text = text,
        Font = font,
        ForeColor = color,
        AutoSize = true,
        UseMnemonic = false
    };

    /// <summary>A one-line label of fixed width that ends in "…" when the text is longer.</summary>
    public static Label MakeEllipsisLabel(string text, int width, Font? font = null, Color? color = null)
    {
        font ??= Body;
        return new Label
        {
            Text = text,
            Font = font,
            ForeColor = color ?? Text,
            AutoSize = false,
            AutoEllipsis = true,
            UseMnemonic = false,
            Width = width,
            Height = LineHeight(font) + 4
        };
    }

    /// <summary>A wrapping label of fixed width whose height fits its text.</summary>
    public static Label MakeWrapLabel(string text, int width, Font? font = null, Color? color = null)
    {
        var label = new Label
        {
            Text = text,
            Font = font ?? Body,
            ForeColor = color ?? TextMuted,
            AutoSize = false,
            UseMnemonic = false,
            Width = width
        };
        FitHeight(label);
        return label;
    }

    public static Button MakeButton(string text, bool primary = false)
    {
        var button = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            UseVisualStyleBackColor = false,
            UseMnemonic = false,
            BackColor = primary ? Accent : SurfaceHigh,
            ForeColor = primary ? OnAccent : Text,
            Font = primary ? BodyBold : Body,
            Height = 32,
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderColor = primary ? Accent : Border;
        button.FlatAppearance.MouseOverBackColor = primary ? AccentLight : Border;
        button.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(224, 152, 0) : SurfaceAlt;
        button.Width = FitWidth(button);
        return button;
    }

    public static ComboBox MakeCombo(int width) => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        FlatStyle = FlatStyle.Flat,
        BackColor = Field,
        ForeColor = Text,
        Font = Body,
        Width = width
    };

    public static NumericUpDown MakeNumber(int width, decimal min, decimal max, decimal value = 0, decimal increment = 1) => new()
    {
        // The range comes before the value, or a value outside the default 0..100 would throw.
        Minimum = min,
        Maximum = max,
        Value = Math.Clamp(value, min, max),
        Increment = increment,
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = Field,
        ForeColor = Text,
        Font = Body,
        Width = width
    };

    public static CheckBox MakeCheck(string text) => new()
    {
        Text = text,
        AutoSize = true,
        UseMnemonic = false,
        ForeColor = Text,
        Font = Body,
        Cursor = Cursors.Hand
    };

    public static TextBox MakeTextBox(int width, string value, Font? font) => new()
    {
        Text = value,
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = Field,
        ForeColor = Text,
        Font = font ?? Body,
        Width = width
    };

    public static DateTimePicker MakeDate(int width) => new()
    {
        // A custom pattern keeps the weekday and month names of the culture but avoids the long
        // format, which does not fit the narrow fields.
        Format = DateTimePickerFormat.Custom,
        CustomFormat = L.T("DateFormat"),
        // The date field itself is always painted white (Mono fills it with the Window colour,
        // visual styles ignore BackColor), so its text keeps the default dark ForeColor; the dark
        // BackColor only tints the border.
        BackColor = Field,
        CalendarForeColor = Text,
        CalendarMonthBackground = Surface,
        CalendarTitleBackColor = Accent,
        CalendarTitleForeColor = OnAccent,
        CalendarTrailingForeColor = TextMuted,
        Font = Body,
        Width = width
    };

    // ---- helpers

    // The text cut to the width with a trailing ellipsis. Drawn text is cut here rather than with
    // TextFormatFlags.EndEllipsis, which Mono ignores on a single line.
    public static string FitText(string text, Font font, int width)
    {
        const TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
        int Measure(string s) => TextRenderer.MeasureText(s, font, Size.Empty, flags).Width;
        if (Measure(text) <= width) return text;
        // The longest start of the text that still fits together with the ellipsis.
        int lo = 0, hi = text.Length - 1;
        while (lo < hi)
        {
            var mid = (lo + hi + 1) / 2;
            if (Measure(text[..mid].TrimEnd() + "…") <= width) lo = mid; else hi = mid - 1;
        }
        return text[..lo].TrimEnd() + "…";
    }

    /// <summary>The width a button needs for its text, with room on both sides.</summary>
    public static int FitWidth(Button button) =>
        TextRenderer.MeasureText(button.Text, button.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix).Width + 28;

    /// <summary>Sets a wrapping label's height to fit its text at its current width.</summary>
    public static void FitHeight(Label label)
    {
        // Measuring a few pixels narrower than the label draws errs towards one line too many
        // rather than a clipped last line.
        var width = Math.Max(1, label.Width - label.Padding.Horizontal - 6);
        var text = label.Text.Length > 0 ? label.Text : " ";
        var size = TextRenderer.MeasureText(text, label.Font, new Size(width, 0),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        label.Height = size.Height + label.Padding.Vertical + 4;
    }

    private static int LineHeight(Font font) =>
        TextRenderer.MeasureText("Ág", font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix).Height;

    /// <summary>A rounded frame filling a control of that size, with a 1 px Border line kept crisp inside it.</summary>
    public static void DrawFrame(Graphics g, Size size, float radius, Color fill)
    {
        using var path = RoundedRect(new RectangleF(0.5f, 0.5f, size.Width - 1f, size.Height - 1f), radius);
        using var brush = new SolidBrush(fill);
        using var border = new Pen(Border);
        g.FillPath(brush, path);
        g.DrawPath(border, path);
    }

    /// <summary>A rectangle with all four corners rounded; the caller disposes the path.</summary>
    public static GraphicsPath RoundedRect(RectangleF rect, float radius)
    {
        var path = new GraphicsPath();
        // The corner circle cannot be larger than the rectangle, or the arcs would cross.
        var d = Math.Min(radius * 2f, Math.Min(rect.Width, rect.Height));
        if (d <= 0f)
        {
            path.AddRectangle(rect);
            return path;
        }

        path.AddArc(rect.X, rect.Y, d, d, 180f, 90f);
        path.AddArc(rect.Right - d, rect.Y, d, d, 270f, 90f);
        path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0f, 90f);
        path.AddArc(rect.X, rect.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    /// <summary>The size of a pill for the text: half the height of padding at either end.</summary>
    public static Size PillSize(string text, Font font, int height) =>
        new(TextRenderer.MeasureText(text, font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + height,
            height);

    /// <summary>A rounded badge tinted with the colour, its text in the full colour.</summary>
    public static void DrawPill(Graphics g, string text, Font font, Rectangle rect, Color color)
    {
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Half-pixel inset keeps the 1 px outline inside the rectangle and crisp.
        using (var path = RoundedRect(new RectangleF(rect.X + 0.5f, rect.Y + 0.5f, rect.Width - 1f, rect.Height - 1f), rect.Height / 2f))
        using (var fill = new SolidBrush(Color.FromArgb(44, color)))
        using (var pen = new Pen(Color.FromArgb(130, color)))
        {
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
        }
        g.SmoothingMode = smoothing;
        TextRenderer.DrawText(g, text, font, rect, color,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
            | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }

    /// <summary>An icon file next to the executable, or null when there is none (none is shipped).</summary>
    public static Icon? LoadIcon(string name)
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        try
        {
            return File.Exists(path) ? new Icon(path) : null;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // A damaged or unreadable file is treated like a missing one.
            return null;
        }
    }
}
