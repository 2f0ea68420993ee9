namespace FlightKit.Desktop;

/// <summary>
/// A drawn table: a header row, plain rows and group rows that head a section. It never scrolls
/// itself; pages size it to <see cref="ContentHeight"/> inside a scrolling card.
/// </summary>
internal sealed class TableView : Control
{
    public sealed class Column(string title, float weight, bool mono = false)
    {
        public string Title => title;
        public float Weight => weight;
        public bool Mono => mono;
    }

    public sealed class Row(string[] cells)
    {
        public string[] Cells => cells;
        public bool IsGroup { get; init; }
        public string? Tooltip { get; init; }
    }

    private const int HeaderHeight = 32;
    private const int CellPadding = 10;
    private const TextFormatFlags CellFlags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
        | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;

    private readonly List<Row> _rows = [];
    // The table's own tooltip, so the per-row text never overwrites a tooltip a page set elsewhere.
    private readonly ToolTip _tips = new();
    // The tooltip is shown by hand after a pause on a row: a text that changes with the row under
    // a pointer already inside the control is not picked up by Mono's automatic tooltip.
    private readonly System.Windows.Forms.Timer _tipDelay = new() { Interval = 500 };
    private int _hover = -1;

    public List<Column> Columns { get; } = [];

    public int RowHeight { get; set; } = 28;

    public int ContentHeight => HeaderHeight + _rows.Count * RowHeight + 1;

    public event Action<Row, int>? RowClicked;

    public TableView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        _tipDelay.Tick += (_, _) => ShowTip();
    }

    public void SetRows(IEnumerable<Row> rows)
    {
        _rows.Clear();
        _rows.AddRange(rows);
        SetHover(-1);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var edges = ColumnEdges();

        using (var header = new SolidBrush(Theme.SurfaceAlt))
            g.FillRectangle(header, 0, 0, Width, HeaderHeight);
        for (var c = 0; c < Columns.Count; c++)
        {
            var cell = CellRect(edges, c, 0, HeaderHeight);
            TextRenderer.DrawText(g, Theme.FitText(Columns[c].Title, Theme.SmallBold, cell.Width), Theme.SmallBold, cell, Theme.TextMuted, CellFlags);
        }

        using var line = new Pen(Theme.Border);
        g.DrawLine(line, 0, HeaderHeight - 1, Width, HeaderHeight - 1);

        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            int top = HeaderHeight + i * RowHeight;
            // Rows below the visible area are skipped; a table given less than ContentHeight just clips.
            if (top > Height) break;

            if (row.IsGroup)
            {
                // A group row is a heading for the rows under it: one cell across every column,
                // with a small accent bar on the left.
                using (var bar = new SolidBrush(Theme.Accent))
                    g.FillRectangle(bar, 0, top + RowHeight / 4, 3, RowHeight / 2);
                var text = row.Cells.Length > 0 ? row.Cells[0] : "";
                var cell = new Rectangle(CellPadding, top, Width - 2 * CellPadding, RowHeight);
                TextRenderer.DrawText(g, Theme.FitText(text, Theme.BodyBold, cell.Width), Theme.BodyBold, cell, Theme.AccentLight, CellFlags);
            }
            else
            {
                if (i == _hover)
                {
                    using var hover = new SolidBrush(Theme.SurfaceHigh);
                    g.FillRectangle(hover, 0, top, Width, RowHeight);
                }
                // Cells past the column count are ignored and missing cells are left blank.
                for (var c = 0; c < Columns.Count && c < row.Cells.Length; c++)
                {
                    var font = Columns[c].Mono ? Theme.Mono : Font;
                    // The first column names the row, so it is quieter than the values beside it.
                    var color = c == 0 ? Theme.TextSoft : Theme.Text;
                    var cell = CellRect(edges, c, top, RowHeight);
                    TextRenderer.DrawText(g, Theme.FitText(row.Cells[c], font, cell.Width), font, cell, color, CellFlags);
                }
            }
            g.DrawLine(line, 0, top + RowHeight, Width, top + RowHeight);
        }
    }

    // The x position where each column starts, plus the right edge, from the column weights.
    // Example: weights 1 and 3 over 400 px give 0, 100, 400.
    private int[] ColumnEdges()
    {
        var edges = new int[Columns.Count + 1];
        float total = Columns.Sum(c => Math.Max(0f, c.Weight));
        float x = 0;
        for (var c = 0; c < Columns.Count; c++)
        {
            edges[c] = (int)x;
            x += total > 0 ? Math.Max(0f, Columns[c].Weight) / total * Width : (float)Width / Columns.Count;
        }
        edges[Columns.Count] = Width;
        return edges;
    }

    private static Rectangle CellRect(int[] edges, int column, int top, int height) =>
        new(edges[column] + CellPadding, top, Math.Max(0, edges[column + 1] - edges[column] - 2 * CellPadding), height);

    private int RowAt(Point p)
    {
        if (p.X < 0 || p.X >= Width || p.Y < HeaderHeight) return -1;
        var index = (p.Y - HeaderHeight) / RowHeight;
        return index < _rows.Count ? index : -1;
    }

    // Only plain rows react to the mouse; group rows are headings.
    private int ClickableRowAt(Point p)
    {
        var index = RowAt(p);
        return index >= 0 && !_rows[index].IsGroup ? index : -1;
    }

    private void SetHover(int index)
    {
        if (index == _hover) return;
        _hover = index;
        Cursor = index >= 0 && RowClicked is not null ? Cursors.Hand : Cursors.Default;
        _tipDelay.Stop();
        _tips.Hide(this);
        if (index >= 0 && !string.IsNullOrEmpty(_rows[index].Tooltip)) _tipDelay.Start();
        Invalidate();
    }

    private void ShowTip()
    {
        _tipDelay.Stop();
        if (_hover < 0 || _rows[_hover].Tooltip is not { Length: > 0 } tip) return;
        var at = PointToClient(MousePosition);
        _tips.Show(tip, this, at.X + 12, at.Y + 20, 5000);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        SetHover(ClickableRowAt(e.Location));
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        SetHover(-1);
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        var index = ClickableRowAt(e.Location);
        if (index >= 0) RowClicked?.Invoke(_rows[index], index);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tipDelay.Dispose();
            _tips.Dispose();
        }
        base.Dispose(disposing);
    }
}
