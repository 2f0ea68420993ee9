using System.Globalization;

namespace FlightKit.Desktop;

/// <summary>
/// Base of every page: a title and subtitle at the top, the page's own controls below, plus the
/// small builders and formatters the pages share.
/// </summary>
internal abstract class ToolPage : UserControl
{
    private readonly Panel _body;

    protected MainForm Host { get; }

    protected ToolPage(MainForm host, string title, string subtitle)
    {
        Host = host;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        Padding = new Padding(24, 0, 24, 20);

        var header = new Panel { Dock = DockStyle.Top, Height = 78 };
        var titleLabel = At(Theme.MakeLabel(title, Theme.Display(18), Theme.Text), 0, 16);
        var subtitleLabel = At(Theme.MakeEllipsisLabel(subtitle, 600, Theme.Subtitle, Theme.TextMuted), 2, 50);
        // The subtitle takes the header's full width and ends in "…" when the window is narrow.
        header.Resize += (_, _) => subtitleLabel.Width = Math.Max(100, header.ClientSize.Width - 2);
        header.Controls.Add(titleLabel);
        header.Controls.Add(subtitleLabel);

        _body = new Panel { Dock = DockStyle.Fill };

        // Docked controls lay out in reverse order of adding: the header claims the top edge
        // first and the body fills what is left, whatever the page adds to the body later.
        Controls.Add(_body);
        Controls.Add(header);
    }

    /// <summary>Focuses the page's first input; MainForm calls it each time the page is shown.</summary>
    public void Activate()
    {
        // Before the window is first shown every control reports Visible false and none can take
        // focus, so the first page is activated once the window appears.
        if (FindForm() is { Visible: false } form)
        {
            void Shown(object? sender, EventArgs e)
            {
                form.Shown -= Shown;
                if (Visible) Activate();
            }

            form.Shown += Shown;
            return;
        }

        FirstInput(this)?.Focus();
    }

    // Depth-first in tab order, so the result is the control Tab would reach first. Containers
    // such as an AirportPicker are searched into, which finds their inner text box.
    private static Control? FirstInput(Control parent)
    {
        // OrderBy is stable, so controls with equal TabIndex keep the order they were added in.
        foreach (var child in parent.Controls.Cast<Control>().OrderBy(c => c.TabIndex))
        {
            if (!child.Visible || !child.Enabled) continue;
            if (IsInput(child) && child.CanFocus) return child;
            if (FirstInput(child) is { } inner) return inner;
        }

        return null;
    }

    private static bool IsInput(Control control) => control switch
    {
        TextBoxBase box => !box.ReadOnly,
        ComboBox or NumericUpDown or DateTimePicker => true,
        _ => false
    };

    // ---- builders

    /// <summary>A scrolling input card docked Left; the caller adds it to the body.</summary>
    protected CardPanel InputCard(int width) => new() { Dock = DockStyle.Left, Width = width, AutoScroll = true };

    protected T At<T>(T control, int x, int y) where T : Control
    {
        control.Location = new Point(x, y);
        return control;
    }

    /// <summary>The small label above an input.</summary>
    protected Label Caption(string text) => Theme.MakeLabel(text, Theme.SmallBold, Theme.TextMuted);

    /// <summary>The heading at the top of a card.</summary>
    protected Label Heading(string text) => Theme.MakeLabel(text, Theme.Section, Theme.Text);

    /// <summary>
    /// The Example, Paste and Clear buttons in a row at x, y under a text input. Paste puts the
    /// clipboard's text, trimmed of the given characters (or of white space when none are given),
    /// into the input, and Clear empties it. The caller wires Example and adds the buttons.
    /// </summary>
    protected (Button Example, Button Paste, Button Clear) InputButtons(TextBox input, int x, int y, params char[] trim)
    {
        var example = Theme.MakeButton(L.T("Example"), false);
        var paste = Theme.MakeButton(L.T("Paste"), false);
        var clear = Theme.MakeButton(L.T("Clear"), false);
        example.Location = new Point(x, y);
        paste.Location = new Point(example.Right + 8, example.Top);
        clear.Location = new Point(paste.Right + 8, example.Top);
        paste.Click += (_, _) =>
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    input.Text = Clipboard.GetText().Trim(trim);
                }
            }
            catch
            {
                // Any failure while reading the clipboard is reported in the status bar instead of
                // being raised from the click handler.
                Host.ShowStatus(L.T("PasteFailed"));
            }
        };
        clear.Click += (_, _) => { input.Clear(); input.Focus(); };
        return (example, paste, clear);
    }

    /// <summary>An empty gap of the given size, docked to an edge.</summary>
    protected Control Spacer(DockStyle dock, int size) => new Panel { Dock = dock, Width = size, Height = size };

    /// <summary>
    /// Adds the page's content below the header: fill takes the remaining space, the others keep
    /// their Dock. The others lay out before fill, the last of them outermost.
    /// </summary>
    protected void AddBody(Control fill, params Control[] others)
    {
        fill.Dock = DockStyle.Fill;
        _body.Controls.Add(fill);
        foreach (var other in others) _body.Controls.Add(other);
    }

    // ---- formatters (static: they depend only on the culture and the language)

    /// <summary>A whole number with group separators, e.g. "5,837".</summary>
    internal static string Int(double value) => Math.Round(value).ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>Hours and minutes, e.g. "7 h 45 min", "7 h", "45 min".</summary>
    internal static string Duration(TimeSpan time)
    {
        var total = (long)Math.Round(Math.Abs(time.TotalMinutes));
        long hours = total / 60, minutes = total % 60;
        if (hours == 0) return L.T("DurationMinutes", minutes);
        return minutes == 0 ? L.T("DurationHours", hours) : L.T("DurationHoursMinutes", hours, minutes);
    }

    /// <summary>A bearing with its compass point, e.g. "243° WSW".</summary>
    internal static string Course(double degrees)
    {
        // 359.6° rounds up to 360, which reads as 0°, the same as its compass point N.
        var whole = ((int)Math.Round(degrees) % 360 + 360) % 360;
        return $"{whole}° {Geo.CompassPoint(degrees)}";
    }

    /// <summary>A signed time difference, e.g. "+6 h", "−5 h 30 min", "0 h".</summary>
    internal static string Offset(TimeSpan offset)
    {
        if (Math.Round(offset.TotalMinutes) == 0) return L.T("DurationHours", 0);
        // U+2212 is the typographic minus, the same width as the plus.
        return (offset < TimeSpan.Zero ? "−" : "+") + Duration(offset);
    }

    /// <summary>A local date and time in the current culture, e.g. "Mon 12 May, 10:30".</summary>
    internal static string DateTimeText(DateTimeOffset time) =>
        time.ToString(L.T("DateTimeFormat"), CultureInfo.CurrentCulture);

    /// <summary>A UTC offset, e.g. "UTC", "UTC+1", "UTC−5:30".</summary>
    internal static string Utc(TimeSpan offset)
    {
        if (offset == TimeSpan.Zero) return "UTC";
        var abs = offset.Duration();
        var sign = offset < TimeSpan.Zero ? "−" : "+";
        return abs.Minutes == 0
            ? $"UTC{sign}{(int)abs.TotalHours}"
            : $"UTC{sign}{(int)abs.TotalHours}:{abs.Minutes:00}";
    }

    /// <summary>A date in the current culture, e.g. "Mon 12 May 2025".</summary>
    internal static string DateText(DateTime date) => date.ToString(L.T("DateFormat"), CultureInfo.CurrentCulture);
}
