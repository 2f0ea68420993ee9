namespace FlightKit.Desktop;

/// <summary>Simple drawn navigation list (the left sidebar of the window).</summary>
public sealed class NavList : Control
{
    private readonly List<(string Icon, string Text)> _items = [];
    private int _hover = -1;

    /// <summary>
    /// Setting this does not raise SelectedChanged or repaint. Only a click does both.
    /// </summary>
    public int SelectedIndex { get; set; }

    public NavList()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
        ForeColor = Theme.Text;
        Font = Theme.Medium;
    }

    public void Add(string icon, string text) => _items.Add((icon, text));

    public event EventHandler? SelectedChanged;

    protected override void OnPaint(PaintEventArgs pe)
    {
        var g = pe.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Theme.Surface);
        // Every row is 56 px high. The same value is used for hit testing in RowAt, and the values
        // must stay equal.
        const int h = 56;
        for (var i = 0; i < _items.Count; i++)
        {
            var rect = new Rectangle(0, i * h, Width, h);
            // The selected row takes precedence over hover, so it keeps its highlight and accent
            // bar under the mouse.
            if (i == SelectedIndex)
            {
                using var bg = new SolidBrush(Theme.SurfaceAlt);
                g.FillRectangle(bg, rect);
                using var bar = new SolidBrush(Theme.Accent);
                g.FillRectangle(bar, 0, i * h, 4, h);
            }
            else if (i == _hover)
            {
                using var bg = new SolidBrush(Theme.Border);
                g.FillRectangle(bg, rect);
            }

            using var iconBrush = new SolidBrush(i == SelectedIndex ? Theme.Accent : Theme.TextMuted);
            g.DrawString(_items[i].Icon, Font, iconBrush, new PointF(26, i * h + 16));
            using var textBrush = new SolidBrush(Theme.Text);
            g.DrawString(_items[i].Text, Font, textBrush, new PointF(64, i * h + 18));
        }
    }

    // Maps the pointer to a row. For example, Y = 130 gives row 2. A pointer outside the control's
    // width, above it or below the last row gives -1. Y is tested itself, since the division gives
    // row 0 for Y from -55 to -1.
    private int RowAt(Point p)
    {
        var idx = p.Y / 56;
        return p.X < 0 || p.X >= Width || p.Y < 0 || idx >= _items.Count ? -1 : idx;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // A pointer off the rows clears the hover.
        var idx = RowAt(e.Location);
        // The control repaints only when the hovered row changes, not on every mouse move.
        if (idx != _hover)
        {
            _hover = idx;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        var idx = RowAt(e.Location);
        // Clicks outside the rows are ignored, so the selection never points past _items. Mono
        // raises a click where the button is released, even off the control.
        if (idx < 0) return;
        SelectedIndex = idx;
        Invalidate();
        // The event is raised on every valid click, even when the same row is clicked again.
        SelectedChanged?.Invoke(this, EventArgs.Empty);
    }
}
