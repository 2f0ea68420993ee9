/*
 * Two owner-drawn WinForms controls paint airline-style visuals entirely in OnPaint, with colors
 * and fonts from Theme and the plane glyph from WorldMap.DrawPlane. BoardingPassCard takes a
 * PassView record through its View property and repaints on each assignment. Its paint pass lays
 * out header strips, passenger, route codes joined by a dotted line, field columns, a notched stub
 * and an optional QR code. FlapText keeps uppercase text parts given to SetParts and resizes
 * itself to fit them. It then paints every character on a uniform gradient card, with a plane
 * between consecutive parts.
 */
using System.Globalization;

using Color = System.Drawing.Color;
using Font = System.Drawing.Font;
using Graphics = System.Drawing.Graphics;
using Pen = System.Drawing.Pen;
using PointF = System.Drawing.PointF;
using Rectangle = System.Drawing.Rectangle;
using RectangleF = System.Drawing.RectangleF;
using Size = System.Drawing.Size;
using SmoothingMode = System.Drawing.Drawing2D.SmoothingMode;

namespace FlightKit.Desktop;

// What the boarding-pass card displays.
internal sealed record PassView
{
    public string Title { get; init; } = "";
    public string Airline { get; init; } = "";
    public string Passenger { get; init; } = "";
    public string FromCode { get; init; } = "";
    public string FromCity { get; init; } = "";
    public string ToCode { get; init; } = "";
    public string ToCity { get; init; } = "";
    /// <summary>
    /// Each pair becomes one equal-width column along the bottom of the card; an empty array draws
    /// no columns.
    /// </summary>
    public (string Label, string Value)[] Fields { get; init; } = [];
    public string PassengerLabel { get; init; } = "";
    public string StubLine { get; init; } = "";
    /// <summary>
    /// When null, both the QR code and the stub line beneath it are skipped.
    /// </summary>
    public QrCode? Qr { get; init; }
}


// A boarding pass: paper ticket with stub, passenger and locations, flight fields and QR code.
internal sealed class BoardingPassCard : Control
{
    private PassView? _view;

    /// <summary>
    /// The setter does no equality check, so assigning the same record still triggers a repaint.
    /// </summary>
    public PassView? View { get => _view; set { _view = value; Invalidate(); } }

    public BoardingPassCard()
    {
        // ResizeRedraw is needed because every coordinate in OnPaint is derived from Width and
        // Height.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
        // The vertical layout uses fixed offsets from both the top and the bottom of the card, so
        // much smaller heights make the rows overlap.
        Height = 270;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        // With no view, or under 200 pixels wide, the control is only cleared to its background.
        if (_view is null || Width < 200)
            return;
        PassView v = _view;
        // The card is inset 4 pixels at left and top and 6 at right and bottom, which leaves room
        // for the shadow offset of 3 right and 5 down.
        RectangleF card = new(4f, 4f, Width - 10f, Height - 10f);

        // The shadow is filled first, and the paper drawn over it leaves only the offset edges
        // visible.
        using (SolidBrush shadow = new(Color.FromArgb(90, 0, 0, 0)))
        using (System.Drawing.Drawing2D.GraphicsPath path = Theme.RoundedRect(new RectangleF(card.X + 3f, card.Y + 5f, card.Width, card.Height), 14f))
            g.FillPath(shadow, path);

        using (SolidBrush paper = new(Theme.Paper))
        using (System.Drawing.Drawing2D.GraphicsPath path = Theme.RoundedRect(card, 14f))
            g.FillPath(paper, path);

        // The stub takes 30% of the card width, capped at 230; for example, a 600-wide card gives
        // 180 and a 1000-wide card gives 230.
        float stubW = Math.Min(230f, card.Width * 0.30f);
        float stubX = card.Right - stubW;

        // The header strip is split at stubX. The left piece rounds only its top-left corner and
        // the right piece only its top-right, so together they follow the card's 14-pixel corners.
        using (System.Drawing.Drawing2D.GraphicsPath left = TopRounded(new RectangleF(card.X, card.Y, stubX - card.X, 44f), 14f))
        using (SolidBrush strip = new(Theme.Accent))
            g.FillPath(strip, left);
        using (System.Drawing.Drawing2D.GraphicsPath right = TopRounded(new RectangleF(stubX, card.Y, card.Right - stubX, 44f), 14f, left: false))
        using (SolidBrush strip = new(Color.FromArgb(224, 152, 0)))
            g.FillPath(strip, right);

        WorldMap.DrawPlane(g, new PointF(card.X + 26f, card.Y + 22f), 90f, 10f, Theme.OnAccent);
        // The title box starts after the plane at X+44 and is ellipsized inside its box; the
        // airline name goes right-aligned just left of the stub.
        TextRenderer.DrawText(g, v.Title.ToUpper(CultureInfo.CurrentCulture), Theme.Section,
            new Rectangle((int)card.X + 44, (int)card.Y, (int)(stubX - card.X - 140f), 44), Theme.OnAccent, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, v.Airline, Theme.Medium, new Rectangle((int)stubX - 120, (int)card.Y, 104, 44), Theme.OnAccent, TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        // The airline name is repeated inside the stub's own header.
        TextRenderer.DrawText(g, v.Airline, Theme.Section, new Rectangle((int)stubX + 14, (int)card.Y, (int)stubW - 28, 44), Theme.OnAccent, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        float pad = card.X + 22f;
        float top = card.Y + 56f;
        TextRenderer.DrawText(g, v.PassengerLabel.ToUpper(CultureInfo.CurrentCulture), Theme.SmallBold, new Point((int)pad, (int)top), Theme.InkMuted, TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, v.Passenger, Theme.Medium, new Rectangle((int)pad, (int)top + 14, (int)(stubX - pad - 20f), 28), Theme.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        top += 50f;
        // availW is the width left of the stub minus the padding on both sides; the codes, cities
        // and field columns all share it.
        float availW = stubX - pad - 22f;
        Font codeFont = Theme.Huge;
        TextRenderer.DrawText(g, v.FromCode, codeFont, new Point((int)pad - 3, (int)top), Theme.Ink, TextFormatFlags.NoPrefix);
        Size toSz = TextRenderer.MeasureText(v.ToCode, codeFont);
        // ToCode is measured so that it can be right-aligned at the end of availW; the ±3 nudges
        // offset the glyph padding of the large font.
        TextRenderer.DrawText(g, v.ToCode, codeFont, new Point((int)(pad + availW - toSz.Width + 3), (int)top), Theme.Ink, TextFormatFlags.NoPrefix);
        Size fromSz = TextRenderer.MeasureText(v.FromCode, codeFont);
        float midY = top + fromSz.Height / 2f;
        // The dotted line spans the gap between the two codes with a 10-pixel margin on each side.
        // It and its plane are drawn only when that gap exceeds 40 pixels, so long codes or narrow
        // cards omit them.
        float lineStart = pad + fromSz.Width + 10f, lineEnd = pad + availW - toSz.Width - 10f;
        if (lineEnd - lineStart > 40f)
        {
            using (Pen line = new(Color.FromArgb(180, 180, 184), 1.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
                g.DrawLine(line, lineStart, midY, lineEnd, midY);
            // A paper-colored disc blanks the middle of the dotted line so the plane sits on clear
            // background.
            using (SolidBrush cover = new(Theme.Paper))
                g.FillEllipse(cover, (lineStart + lineEnd) / 2f - 14f, midY - 14f, 28f, 28f);
            WorldMap.DrawPlane(g, new PointF((lineStart + lineEnd) / 2f, midY), 90f, 11f, Color.FromArgb(224, 152, 0));
        }
        // Each city gets half of availW minus 10, placed under its code and pulled up 4 pixels
        // into the code's measured height.
        TextRenderer.DrawText(g, v.FromCity, Theme.Small, new Rectangle((int)pad, (int)(top + fromSz.Height - 4), (int)(availW / 2f - 10f), 16), Theme.InkMuted, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, v.ToCity, Theme.Small, new Rectangle((int)(pad + availW / 2 + 10), (int)(top + fromSz.Height - 4), (int)(availW / 2f - 10f), 16), Theme.InkMuted, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        // The fields row is anchored 58 pixels above the card bottom, with a thin separator 8
        // pixels above it.
        float fieldsTop = card.Bottom - 58f;
        using (Pen tear = new(Color.FromArgb(228, 228, 224)))
            g.DrawLine(tear, pad, fieldsTop - 8f, stubX - 22f, fieldsTop - 8f);
        // Math.Max keeps the divisor at least 1; for example, availW 400 with 4 fields gives colW
        // 100 and cells 94 wide.
        int columns = Math.Max(1, v.Fields.Length);
        float colW = availW / columns;
        for (int i = 0; i < v.Fields.Length; i++)
        {
            (string label, string value) = v.Fields[i];
            Rectangle cell = new((int)(pad + i * colW), (int)fieldsTop, (int)colW - 6, 16);
            TextRenderer.DrawText(g, label.ToUpper(CultureInfo.CurrentCulture), Theme.SmallBold, cell, Theme.InkMuted, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, value, Theme.Value, new Rectangle(cell.X, cell.Y + 16, cell.Width, 24), Theme.Ink, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }

        // Discs in the control's background color bite notches into the card edge where the stub
        // begins.
        using (SolidBrush bg = new(BackColor))
        {
            g.FillEllipse(bg, stubX - 10f, card.Y - 10f, 20f, 20f);
            g.FillEllipse(bg, stubX - 10f, card.Bottom - 10f, 20f, 20f);
        }
        using (Pen tear = new(Color.FromArgb(200, 200, 196), 1.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            g.DrawLine(tear, stubX, card.Y + 50f, stubX, card.Bottom - 14f);

        if (v.Qr is QrCode qr)
        {
            // The QR area is limited by the stub width minus 40, and by the card height minus the
            // 44-pixel header and 50 pixels for margin and stub line.
            float available = Math.Min(stubW - 40f, card.Bottom - card.Y - 44f - 50f);
            // The 8 extra modules give a 4-module quiet zone on every side.
            int cells = qr.Size + 8;
            // Module size is floored to whole pixels so modules align crisply, with a minimum of
            // 1. For example, available 150 with qr.Size 25 gives 33 cells, cell 4 and side 132.
            float cell = Math.Max(1f, (float)Math.Floor(available / cells));
            float side = cell * cells;
            float qx = stubX + (stubW - side) / 2f;
            float qy = card.Y + 52f;
            // Antialiasing is turned off so module edges stay sharp, then restored below for the
            // stub text.
            g.SmoothingMode = SmoothingMode.None;
            using (SolidBrush white = new(Color.White))
                g.FillRectangle(white, qx, qy, side, side);
            using (SolidBrush black = new(Color.Black))
                for (int y = 0; y < qr.Size; y++)
                    for (int x = 0; x < qr.Size; x++)
                        if (qr[x, y])
                            g.FillRectangle(black, qx + (x + 4) * cell, qy + (y + 4) * cell, cell, cell);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            TextRenderer.DrawText(g, v.StubLine, Theme.SmallBold, new Rectangle((int)stubX + 8, (int)(qy + side + 6f), (int)stubW - 16, 18), Theme.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// Builds a header-strip path with one rounded top corner: the top-left when left is true,
    /// otherwise the top-right. The other top corner stays square, and the figure closes along the
    /// bottom edge.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath TopRounded(RectangleF r, float radius, bool left = true)
    {
        System.Drawing.Drawing2D.GraphicsPath path = new();
        float d = radius * 2f;
        if (left) path.AddArc(r.X, r.Y, d, d, 180f, 90f); else path.AddLine(r.X, r.Bottom, r.X, r.Y);
        // In the left case, this zero-length line moves the path to the square top-right corner,
        // so the automatic connecting segment runs along the top edge.
        if (left) path.AddLine(r.Right, r.Y, r.Right, r.Y); else path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
        path.AddLine(r.Right, r.Bottom, r.X, r.Bottom);
        path.CloseFigure();
        return path;
    }

}

// Airport-display text: each letter on its own split-flap card, with a small plane drawn between the parts.
internal sealed class FlapText : Control
{
    private const int Gap = 3;
    /// <summary>
    /// Holds only non-empty parts, already uppercased.
    /// </summary>
    private string[] _parts = [];

    public Color CharColor { get; set; } = Theme.AccentLight;

    public FlapText(float size = 22f)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
        Font = Theme.Board(size);
        // Initial size is computed from the font just assigned, since Cell measures with Font.
        Size = GetPreferredSize(Size.Empty);
    }

    public void SetParts(params string[] parts)
    {
        // Null or empty parts are dropped and the rest are uppercased invariantly. The size is
        // recomputed before the repaint.
        _parts = [.. parts.Where(p => !string.IsNullOrEmpty(p)).Select(p => p.ToUpperInvariant())];
        Size = GetPreferredSize(Size.Empty);
        Invalidate();
    }

    private Size Cell
    {
        get
        {
            // Every card uses the width of "W" plus 10 pixels, so all letters sit in uniform
            // cells; the height is 1.25 times the glyph height.
            Size glyph = TextRenderer.MeasureText("W", Font, Size.Empty, TextFormatFlags.NoPadding);
            return new Size(glyph.Width + 10, (int)(glyph.Height * 1.25));
        }
    }

    private int PlaneWidth => Cell.Height + 6;

    public override Size GetPreferredSize(Size proposedSize)
    {
        Size cell = Cell;
        // For parts "LHR" and "JFK" with a 20x30 cell: 6 characters times 23 gives 138, plus one
        // plane slot of 36, for 174. The width never drops below one cell.
        int content = _parts.Sum(p => p.Length) * (cell.Width + Gap) + Math.Max(0, _parts.Length - 1) * PlaneWidth;
        return new Size(Math.Max(cell.Width, content), cell.Height + 2);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Size cell = Cell;
        int x = 0;
        for (int p = 0; p < _parts.Length; p++)
        {
            if (p > 0)
            {
                // The plane is centered in its slot, shifted left by Gap to absorb the gap that
                // trails the previous card.
                WorldMap.DrawPlane(g, new PointF(x + PlaneWidth / 2f - Gap, cell.Height / 2f), 90f, cell.Height * 0.36f, Theme.Accent);
                x += PlaneWidth;
            }
            string text = _parts[p];
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                Rectangle card = new(x, 0, cell.Width, cell.Height);
                // The gradient rectangle extends one pixel above and below the card so that the
                // card's edge rows fall inside the gradient range.
                using (System.Drawing.Drawing2D.GraphicsPath path = Theme.RoundedRect(card, 4f))
                using (System.Drawing.Drawing2D.LinearGradientBrush brush = new(new Rectangle(card.X, card.Y - 1, card.Width, card.Height + 2), Color.FromArgb(44, 44, 48), Theme.Flap, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                    g.FillPath(brush, path);
                TextRenderer.DrawText(g, c.ToString(), Font, card, CharColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                // A translucent background-colored line across the middle, drawn over the
                // character, imitates the split between the two flap halves.
                using (Pen split = new(Color.FromArgb(200, Theme.Background), 1.6f))
                    g.DrawLine(split, card.X, card.Y + card.Height / 2f, card.Right, card.Y + card.Height / 2f);
                x += cell.Width + Gap;
            }
        }
    }

}
