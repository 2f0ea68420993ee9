namespace FlightKit.Desktop;

/// <summary>
/// A search box for airports. Typing lists the matches in a drop-down that floats over the
/// rest of the window; a click or Enter picks one.
/// </summary>
/// <remarks>
/// Only a pick, or setting <see cref="Airport"/> in code, changes the airport. Typing that does
/// not end in a pick keeps the previous airport, and leaving the box puts its text back; the
/// one exception is emptying the box, which clears the airport.
/// </remarks>
internal sealed class AirportPicker : UserControl
{
    private const int MaxMatches = 8;

    private readonly TextBox _box;
    private readonly MatchList _list;
    private Airport? _airport;
    // Set while the box's text is filled in code, so that TextChanged does not start a search.
    private bool _settingText;
    // A click into the box selects the whole text once, so typing replaces the shown airport.
    private bool _selectOnClick;

    public AirportPicker(int width)
    {
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Surface;
        _box = Theme.MakeTextBox(width, "", null);
        _box.Location = Point.Empty;
        _box.Width = width;
        Controls.Add(_box);
        Size = new Size(width, _box.Height);
        // The box's height follows its font, and the picker is exactly as high as the box.
        _box.SizeChanged += (_, _) => Height = _box.Height;

        _list = new MatchList { Visible = false };
        _list.Picked += Pick;

        _box.TextChanged += (_, _) => OnTyped();
        _box.LostFocus += (_, _) => OnBoxLeft();
        _box.Enter += (_, _) => { _selectOnClick = true; BeginInvoke(new Action(_box.SelectAll)); };
        _box.MouseUp += (_, _) =>
        {
            if (_selectOnClick && _box.SelectionLength == 0) _box.SelectAll();
            _selectOnClick = false;
        };
        // A scrolling card moves the picker, and the open list has to follow it.
        LocationChanged += (_, _) => { if (_list.Visible) PlaceList(); };
    }

    public event EventHandler? AirportChanged;

    public string NoMatchText { get; set; } = "";

    public string PlaceholderText
    {
        get => _box.PlaceholderText;
        set => _box.PlaceholderText = value;
    }

    public Airport? Airport
    {
        get => _airport;
        set => SetAirport(value);
    }

    public void SetTooltip(ToolTip tips, string text) => tips.SetToolTip(_box, text);

    private static string Display(Airport? airport) =>
        airport is null ? "" : $"{airport.Code} · {airport.Name}, {airport.City}";

    private void SetAirport(Airport? value)
    {
        bool changed = value != _airport;
        _airport = value;
        ShowText();
        if (changed) AirportChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ShowText()
    {
        _settingText = true;
        _box.Text = Display(_airport);
        _settingText = false;
    }

    private void OnTyped()
    {
        if (_settingText) return;
        if (_box.Text.Trim().Length == 0)
        {
            HideList();
            // The text is already empty, so only the airport and its event change.
            if (_airport is not null)
            {
                _airport = null;
                AirportChanged?.Invoke(this, EventArgs.Empty);
            }
            return;
        }
        _list.SetItems(Airports.Search(_box.Text, MaxMatches), NoMatchText);
        ShowList();
    }

    private void OnBoxLeft()
    {
        // Checked once the focus has settled: a focus move to the list itself must not close it.
        if (!IsHandleCreated) return;
        BeginInvoke(new Action(() =>
        {
            if (_box.Focused || _list.ContainsFocus) return;
            HideList();
            // Unpicked text is dropped, so the box always names the airport that is in use.
            if (_box.Text != Display(_airport)) ShowText();
        }));
    }

    private void Pick(Airport airport)
    {
        HideList();
        SetAirport(airport);
        _box.Focus();
        _box.Select(0, 0);
    }

    // The list lives on the form rather than in the picker, so it can hang over the controls
    // below the box instead of being clipped by the card around it.
    private void ShowList()
    {
        var form = FindForm();
        if (form is null || !Visible) return;
        if (_list.Parent != form) form.Controls.Add(_list);
        PlaceList();
        _list.Visible = true;
        _list.BringToFront();
    }

    private void PlaceList()
    {
        if (_list.Parent is not Form form) return;
        var at = form.PointToClient(_box.PointToScreen(new Point(0, _box.Height + 2)));
        _list.Bounds = new Rectangle(at, new Size(_box.Width, _list.ContentHeight));
    }

    private void HideList() => _list.Visible = false;

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Only while the list is open do these keys belong to it; otherwise they keep their usual
        // meaning in the window.
        if (_list.Visible && _box.Focused)
        {
            switch (keyData)
            {
                case Keys.Down: _list.Step(1); return true;
                case Keys.Up: _list.Step(-1); return true;
                case Keys.Escape: HideList(); return true;
                case Keys.Enter:
                    // Enter without a highlighted match takes the best one.
                    if ((_list.Current ?? _list.First) is { } airport) Pick(airport);
                    return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        // Also runs when a parent is hidden, for example on a page switch.
        if (!Visible) HideList();
        base.OnVisibleChanged(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _list.Parent?.Controls.Remove(_list);
            _list.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>The drawn drop-down of matches, or a single line saying nothing matched.</summary>
    private sealed class MatchList : Control
    {
        private const int ItemHeight = 30;
        private const int CodeWidth = 52;
        private const TextFormatFlags Flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
            | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;

        private IReadOnlyList<Airport> _items = [];
        private string _noMatch = "";
        private int _selected = -1;

        public MatchList()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                     | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            // Not selectable, so a click on it leaves the focus in the box.
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Theme.SurfaceHigh;
        }

        public event Action<Airport>? Picked;

        public Airport? Current => _selected >= 0 ? _items[_selected] : null;

        public Airport? First => _items.Count > 0 ? _items[0] : null;

        // The no-match line takes one row; 2 px for the border.
        public int ContentHeight => Math.Max(1, _items.Count) * ItemHeight + 2;

        public void SetItems(IReadOnlyList<Airport> items, string noMatch)
        {
            _items = items;
            _noMatch = noMatch;
            _selected = -1;
            // The no-match line cannot be picked, so it does not look clickable either.
            Cursor = items.Count > 0 ? Cursors.Hand : Cursors.Default;
            Height = ContentHeight;
            Invalidate();
        }

        // Up from the first match goes back to no highlight; Down stops at the last match.
        public void Step(int step)
        {
            if (_items.Count == 0) return;
            _selected = Math.Max(-1, Math.Min(_items.Count - 1, _selected + step));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            if (_items.Count == 0)
            {
                TextRenderer.DrawText(g, Theme.FitText(_noMatch, Theme.Body, Width - 24), Theme.Body, new Rectangle(12, 1, Width - 24, ItemHeight), Theme.TextMuted, Flags);
            }
            for (var i = 0; i < _items.Count; i++)
            {
                var a = _items[i];
                var row = new Rectangle(1, 1 + i * ItemHeight, Width - 2, ItemHeight);
                if (i == _selected)
                {
                    using var back = new SolidBrush(Theme.SurfaceAlt);
                    g.FillRectangle(back, row);
                    using var bar = new SolidBrush(Theme.Accent);
                    g.FillRectangle(bar, row.X, row.Y, 3, row.Height);
                }
                TextRenderer.DrawText(g, a.Code, Theme.BodyBold, new Rectangle(row.X + 10, row.Y, CodeWidth, row.Height), Theme.AccentLight, Flags);
                var name = new Rectangle(row.X + 10 + CodeWidth, row.Y, row.Width - CodeWidth - 18, row.Height);
                TextRenderer.DrawText(g, Theme.FitText($"{a.Name}, {a.City}, {a.Country}", Theme.Body, name.Width), Theme.Body, name, Theme.Text, Flags);
            }
            using var border = new Pen(Theme.Accent);
            g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }

        private int ItemAt(Point p)
        {
            var index = (p.Y - 1) / ItemHeight;
            // Under Mono a click comes where the button is released, so a point off the list
            // is no item.
            return p.Y >= 1 && p.X >= 0 && p.X < Width && index < _items.Count ? index : -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The highlight follows the mouse, the same highlight the arrow keys move.
            var index = ItemAt(e.Location);
            if (index >= 0 && index != _selected)
            {
                _selected = index;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            var index = ItemAt(e.Location);
            if (e.Button == MouseButtons.Left && index >= 0) Picked?.Invoke(_items[index]);
        }
    }
}
