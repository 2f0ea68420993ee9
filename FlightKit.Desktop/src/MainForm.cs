/*
 * Builds the main window: a header with the logo, a UTC clock and a language picker, a status bar,
 * a sidebar `NavList`, and a content panel holding five tool pages. Only one page is visible at a
 * time. Sidebar clicks and `OpenRoute` both go through `ShowPage`, and page indices match the
 * sidebar rows. Status messages go back to a hint after a one-shot timer. Picking another language
 * saves it, sets `LanguageChanged` and closes the window, and `FormClosing` records the page,
 * bounds and state so that `Program` can rebuild it.
 */
using System.Diagnostics;
using System.Globalization;

namespace FlightKit.Desktop;

public sealed class MainForm : Form
{
    private readonly ToolTip _tips;
    private readonly System.Windows.Forms.Timer _statusTimer;
    private readonly System.Windows.Forms.Timer _clockTimer;
    private Panel _header = null!;
    private Panel _left = null!;
    private Panel _content = null!;
    private Label _status = null!;
    private NavList _nav = null!;
    private readonly List<ToolPage> _pages = [];
    /// <summary>
    /// -1 means no page has been shown yet, so the first `ShowPage` has nothing to hide;
    /// `CurrentPage` clamps it to 0.
    /// </summary>
    private int _current = -1;

    /// <summary>
    /// Set on close when the user switched the interface language; Program then
    /// reopens the window in the new language, on the same page and at the same size.
    /// </summary>
    public bool LanguageChanged { get; private set; }
    public Rectangle LastBounds { get; private set; }
    public FormWindowState LastState { get; private set; }
    public int CurrentPage => Math.Max(0, _current);

    internal ToolTip Tips => _tips;

    private RoutePage _route = null!;

    public MainForm(int startPage = 0)
    {
        _tips = new ToolTip { InitialDelay = 400 };
        _statusTimer = new System.Windows.Forms.Timer { Interval = 3500 };
        _clockTimer = new System.Windows.Forms.Timer { Interval = 10_000 };
        Text = L.T("WindowTitle");
        // Falls back to a 1600x1000 area when there is no primary screen.
        var work = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1600, 1000);
        // Keeps a margin inside the working area. A 1366x728 area gives 1306x688, but MinimumSize
        // below still enlarges that to 1306x760.
        Size = new Size(Math.Min(1400, work.Width - 60), Math.Min(920, work.Height - 40));
        MinimumSize = new Size(1220, 760);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        DoubleBuffered = true;
        Icon = Theme.LoadIcon("app.ico") ?? Icon;

        BuildHeader();
        BuildStatus();
        BuildLeft();

        _content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        // The order of the pages must match the `_nav.Add` order in `BuildLeft`, since one index
        // selects both, and `OpenRoute` expects the route page at index 0.
        _pages.Add(_route = new RoutePage(this));
        _pages.Add(new AirportsPage(this));
        _pages.Add(new WeatherPage(this));
        _pages.Add(new BoardingPassPage(this));
        _pages.Add(new CompensationPage(this));
        foreach (var page in _pages)
        {
            page.Dock = DockStyle.Fill;
            page.Visible = false;
            _content.Controls.Add(page);
        }

        // WinForms docks controls from the last added to the first, so the header and status bar
        // take full width first, then the sidebar, and the `Fill` panel, added first, gets only
        // the space left over.
        Controls.Add(_content);
        Controls.Add(_left);
        Controls.Add(_status);
        Controls.Add(_header);

        // One-shot timer: each tick restores the hint and stops, until `ShowStatus` starts it
        // again.
        _statusTimer.Tick += (_, _) => { _status.Text = L.T("StatusHint"); _statusTimer.Stop(); };
        _status.Text = L.T("StatusHint");

        _nav.SelectedChanged += (_, _) => ShowPage(_nav.SelectedIndex);

        // Clamps the requested page into range; with five pages, 7 becomes 4 and -2 becomes 0.
        var restored = Math.Min(Math.Max(0, startPage), _pages.Count - 1);
        // Setting `SelectedIndex` raises no `SelectedChanged`, so the page is shown explicitly on
        // the next line.
        _nav.SelectedIndex = restored;
        ShowPage(restored);

        // Remember the window state (normal bounds + maximized) for the language reopen.
        FormClosing += (_, _) =>
        {
            // A minimized window is recorded as `Normal` so the reopened window is not minimized.
            LastState = WindowState == FormWindowState.Minimized ? FormWindowState.Normal : WindowState;
            // `RestoreBounds` gives the normal-size bounds when the window is maximized or
            // minimized.
            LastBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        };
    }

    private void ShowPage(int index)
    {
        // Reselecting the shown page does nothing, so `Activate` is not called again.
        if (index == _current) return;
        if (_current >= 0) _pages[_current].Visible = false;
        _current = index;
        _pages[index].Visible = true;
        _pages[index].Activate();
    }

    internal void OpenRoute(Airport from, Airport to)
    {
        _route.SetAirports(from, to);
        // Setting SelectedIndex neither repaints the sidebar nor raises SelectedChanged, so both are done here.
        _nav.SelectedIndex = 0;
        _nav.Invalidate();
        ShowPage(0);
    }

    internal Airport? RouteFrom => _route.From;
    internal Airport? RouteTo => _route.To;

    private void BuildHeader()
    {
        _header = new DoubleBufferedPanel { Dock = DockStyle.Top, Height = 96, BackColor = Theme.Background };
        _header.Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.Accent, 2);
            // Draws the 2 px accent line on the bottom pixel row of the header.
            e.Graphics.DrawLine(pen, 0, _header.Height - 1, _header.Width, _header.Height - 1);
        };
        var logo = Theme.MakeLabel("FLIGHT", Theme.Title, Theme.Text);
        logo.Location = new Point(20, 12);
        var logoKit = Theme.MakeLabel("KIT", Theme.Title, Theme.Accent);
        // Overlaps the two labels by 8 px so "KIT" sits right against "FLIGHT".
        logoKit.Location = new Point(logo.Left + logo.PreferredWidth - 8, 12);

        // The tagline is upper-cased in the current culture and ellipsized; the tooltip keeps the
        // full original text.
        var tagline = Theme.MakeEllipsisLabel(L.T("Tagline").ToUpper(System.Globalization.CultureInfo.CurrentCulture), 600,
            Theme.Subtitle, Theme.TextMuted);
        tagline.Location = new Point(23, 60);
        _tips.SetToolTip(tagline, L.T("Tagline"));

        _header.Controls.Add(logo);
        _header.Controls.Add(logoKit);
        _header.Controls.Add(tagline);

        // Current UTC time, right-aligned (updates every 10 s).
        var clock = Theme.MakeLabel("", Theme.Medium, Theme.AccentLight);
        var clockCaption = Theme.MakeLabel("UTC", Theme.SmallBold, Theme.TextMuted);
        _tips.SetToolTip(clock, L.T("UtcTip"));
        // Invariant formatting gives, for example, "14:05Z" in any culture.
        void Tick() => clock.Text = DateTime.UtcNow.ToString("HH:mm", CultureInfo.InvariantCulture) + "Z";
        Tick();
        _clockTimer.Tick += (_, _) => Tick();
        _clockTimer.Start();

        // Interface language switcher, right-aligned at the top of the window.
        var language = Theme.MakeCombo(130);
        foreach (var (_, name) in L.Languages) language.Items.Add(name);
        // The selection is set before `SelectedIndexChanged` is attached below, so this initial
        // value does not trigger a reopen.
        language.SelectedIndex = Array.FindIndex(L.Languages, l => l.Code == L.Current);
        var languageLabel = Theme.MakeLabel(L.T("Language"), Theme.Small, Theme.TextMuted);
        _tips.SetToolTip(language, L.T("Language"));

        // Lays out from the right edge leftward. With a 1400 px header and a 130 px combo, the
        // combo starts at x = 1248 and each label is placed relative to the one on its right. The
        // tagline then shrinks to end 30 px before the clock caption, but never below 200 px.
        void RightAlign()
        {
            language.Location = new Point(_header.Width - language.Width - 22, 32);
            languageLabel.Location = new Point(language.Left - languageLabel.PreferredWidth - 8, 36);
            clock.Location = new Point(languageLabel.Left - clock.PreferredWidth - 36, 28);
            clockCaption.Location = new Point(clock.Left - clockCaption.PreferredWidth - 4, 36);
            tagline.Width = Math.Max(200, clockCaption.Left - tagline.Left - 30);
        }
        _header.Resize += (_, _) => RightAlign();
        // A new clock text can change its width, so the row is laid out again.
        clock.TextChanged += (_, _) => RightAlign();
        RightAlign();
        language.SelectedIndexChanged += (_, _) =>
        {
            var code = L.Languages[language.SelectedIndex].Code;
            // Choosing the language already in use does not reopen the window.
            if (code == L.Current) return;
            L.Save(code);
            // Reopen fresh in the new language at the same page/size (see Program.Main).
            LanguageChanged = true;
            // `BeginInvoke` defers `Close` until the combo's event handler has returned.
            BeginInvoke(new Action(Close));
        };

        _header.Controls.Add(clockCaption);
        _header.Controls.Add(clock);
        _header.Controls.Add(languageLabel);
        _header.Controls.Add(language);
    }

    private void BuildStatus()
    {
        _status = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 28,
            BackColor = Theme.Surface,
            ForeColor = Theme.TextMuted,
            Font = Theme.Small,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(14, 0, 0, 0),
            UseMnemonic = false,
            AutoEllipsis = true
        };
    }

    private void BuildLeft()
    {
        _left = new Panel { Dock = DockStyle.Left, Width = 236, BackColor = Theme.Surface };
        _nav = new NavList { Dock = DockStyle.Fill };
        _nav.Add("✈", L.T("NavRoute"));
        _nav.Add("◉", L.T("NavAirports"));
        _nav.Add("☁", L.T("NavWeather"));
        _nav.Add("▤", L.T("NavPass"));
        _nav.Add("€", L.T("NavCompensation"));

        var offline = Theme.MakeLabel("● " + L.T("Offline"), Theme.Small, Theme.Green);
        offline.Dock = DockStyle.Bottom;
        offline.AutoSize = false;
        offline.Height = 24;
        offline.TextAlign = ContentAlignment.MiddleCenter;
        _tips.SetToolTip(offline, L.T("OfflineTip"));

        var maker = Theme.MakeLabel("toolmaker.example", Theme.Small, Theme.TextMuted);
        maker.Dock = DockStyle.Bottom;
        maker.AutoSize = false;
        maker.Height = 30;
        maker.TextAlign = ContentAlignment.MiddleCenter;
        maker.Cursor = Cursors.Hand;
        maker.Click += (_, _) =>
        {
            // A failure to start the browser is ignored.
            try { Process.Start(new ProcessStartInfo("https://toolmaker.example/") { UseShellExecute = true }); }
            catch { }
        };

        // `maker`, added last, is docked first at the very bottom, `offline` goes above it, and
        // `_nav` fills what remains.
        _left.Controls.Add(_nav);
        _left.Controls.Add(offline);
        _left.Controls.Add(maker);
    }

    internal void ShowStatus(string message)
    {
        _status.Text = message;
        // Stop-then-start restarts the countdown, so each new message stays up for the full
        // interval.
        _statusTimer.Stop();
        _statusTimer.Start();
    }

    internal void Copy(string text)
    {
        // Null or empty text leaves the clipboard and the status bar untouched.
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            Clipboard.SetText(text);
            // Long text is cut for the message; 100 characters show as the first 80 plus "…".
            ShowStatus(L.T("Copied", text.Length > 80 ? text[..80] + "…" : text));
        }
        catch
        {
            // Clipboard errors are reported in the status bar instead of being thrown.
            ShowStatus(L.T("CopyFailed"));
        }
    }

    /// <summary>
    /// The tooltip and timers are not in the `Controls` tree, so they are disposed here explicitly.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tips.Dispose();
            _statusTimer.Dispose();
            _clockTimer.Dispose();
        }

        base.Dispose(disposing);
    }
}
