using System.Drawing.Drawing2D;

namespace FlightKit.Desktop;

/// <summary>
/// A rounded Surface card on the colour of whatever it sits on. Children with Theme.Surface as
/// BackColor (or none, which inherits it) blend into the card.
/// </summary>
internal sealed class CardPanel : Panel
{
    private const float Radius = 12f;

    public CardPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The corners outside the rounded card show the colour behind the card.
        g.Clear(Parent?.BackColor ?? Theme.Background);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The card always frames the visible area; it is drawn in client coordinates, which do
        // not move when the content scrolls.
        using var path = Theme.RoundedRect(new RectangleF(0f, 0f, ClientSize.Width, ClientSize.Height), Radius);
        using var brush = new SolidBrush(BackColor);
        g.FillPath(brush, path);
    }

    // Windows scrolls by copying the painted pixels, which would carry the rounded corners into
    // the middle of the card, so the whole card is repainted after every scroll. The mouse wheel
    // does not raise Scroll, hence the second override.
    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Invalidate();
    }
}

/// <summary>A Panel painted off-screen first, so custom painting does not flicker.</summary>
internal sealed class DoubleBufferedPanel : Panel
{
    public DoubleBufferedPanel()
    {
        DoubleBuffered = true;
        // Painting often depends on the size (lines across the full width), so a resize repaints.
        ResizeRedraw = true;
    }
}

/// <summary>A result tile: a small caption, a big value and a muted second line.</summary>
internal sealed class StatTile : Control
{
    private const int Pad = 13;
    // Largest first: the value takes the first size that fits the tile.
    private static readonly Font[] ValueFonts = [Theme.Display(17f), Theme.Display(15f), Theme.Display(13f)];

    private string _caption = "";
    private string _value = "";
    private string _sub = "";

    public StatTile()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
        Size = new Size(180, 92);
    }

    public string Caption
    {
        get => _caption;
        set { _caption = value; Invalidate(); }
    }

    public void Set(string value, string sub)
    {
        _value = value;
        _sub = sub;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Theme.DrawFrame(g, Size, 10f, Theme.SurfaceHigh);

        const TextFormatFlags line = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
                                     | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
        var width = Math.Max(10, Width - 2 * Pad);
        TextRenderer.DrawText(g, _caption.ToUpper(System.Globalization.CultureInfo.CurrentCulture), Theme.SmallBold,
            new Rectangle(Pad, 12, width, 18), Theme.TextMuted, line);
        // Narrow tiles (two or four to a row) cannot always fit a long value such as
        // "−5 h 30 min" in the large size, so it steps down before it would need an ellipsis.
        var font = ValueFonts.FirstOrDefault(f =>
                       TextRenderer.MeasureText(_value, f, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix).Width <= width)
                   ?? ValueFonts[^1];
        TextRenderer.DrawText(g, _value, font, new Rectangle(Pad, 32, width, 32), Theme.Text, line);
        TextRenderer.DrawText(g, _sub, Theme.Small, new Rectangle(Pad, 64, width, 18), Theme.TextMuted, line);
    }
}

/// <summary>A row of drawn segment buttons, one of them selected.</summary>
internal sealed class ToggleBar : Control
{
    private const int Pad = 20;
    private readonly List<string> _items = [];
    private int _selected;
    private int _hover = -1;

    public ToggleBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        Font = Theme.BodyBold;
        Cursor = Cursors.Hand;
        Size = new Size(0, 36);
    }

    /// <summary>Setting it only moves the highlight; SelectedChanged is raised by clicks only.</summary>
    public int SelectedIndex
    {
        get => _selected;
        set { _selected = value; Invalidate(); }
    }

    /// <summary>Raised when a click selects a different segment.</summary>
    public event EventHandler? SelectedChanged;

    public void Add(string text)
    {
        _items.Add(text);
        // The bar sizes itself to its segments, so callers only place it.
        Width = SegmentWidth * _items.Count;
        Invalidate();
    }

    // Every segment gets the width of the widest text, so the bar reads as one even control.
    private int SegmentWidth =>
        _items.Count == 0 ? 0
        : _items.Max(t => TextRenderer.MeasureText(t, Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix).Width) + 2 * Pad;

    private int IndexAt(Point p)
    {
        var segment = SegmentWidth;
        if (segment == 0 || p.X < 0 || p.Y < 0 || p.Y >= Height) return -1;
        var index = p.X / segment;
        return index < _items.Count ? index : -1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Theme.DrawFrame(g, Size, 9f, Theme.Surface);

        var segment = SegmentWidth;
        for (var i = 0; i < _items.Count; i++)
        {
            var rect = new Rectangle(i * segment, 0, segment, Height);
            var inner = RectangleF.Inflate(rect, -3f, -3f);
            Color text;
            if (i == _selected)
            {
                using var path = Theme.RoundedRect(inner, 7f);
                using var fill = new SolidBrush(Theme.Accent);
                g.FillPath(fill, path);
                text = Theme.OnAccent;
            }
            else if (i == _hover)
            {
                using var path = Theme.RoundedRect(inner, 7f);
                using var fill = new SolidBrush(Theme.SurfaceAlt);
                g.FillPath(fill, path);
                text = Theme.Text;
            }
            else
            {
                text = Theme.TextMuted;
            }

            TextRenderer.DrawText(g, _items[i], Font, rect, text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var index = IndexAt(e.Location);
        // Repaints only when the hovered segment changes, not on every move.
        if (index == _hover) return;
        _hover = index;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = -1;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        var index = IndexAt(e.Location);
        if (index < 0 || index == _selected) return;
        _selected = index;
        Invalidate();
        SelectedChanged?.Invoke(this, EventArgs.Empty);
    }
}
