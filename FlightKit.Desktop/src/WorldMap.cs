using System.Drawing.Drawing2D;

namespace FlightKit.Desktop;

/// <summary>
/// An equirectangular world with a 30° graticule and, once a route is shown, its great-circle
/// path, both airports and a plane halfway along. No coastlines are shipped, so none are drawn.
/// </summary>
internal sealed class WorldMap : Control
{
    private static readonly Color Ocean = Color.FromArgb(18, 30, 46);
    private static readonly Color Grid = Color.FromArgb(38, 56, 78);
    private static readonly Color Equator = Color.FromArgb(58, 82, 110);

    // Enough points that the curve looks smooth even on a wide map; an even count puts a path
    // point exactly at the midpoint.
    private const int Segments = 128;

    private Route? _route;
    private IReadOnlyList<GeoPoint> _path = [];

    public WorldMap()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
    }

    public void ShowRoute(Route route)
    {
        _route = route;
        _path = route.Path(Segments);
        Invalidate();
    }

    // The largest 2:1 rectangle that fits, centred: 360° of longitude across, 180° of latitude down.
    private RectangleF MapRect()
    {
        float w = Math.Min(Width - 2f, (Height - 2f) * 2f);
        if (w <= 0) return RectangleF.Empty;
        return new RectangleF((Width - w) / 2f, (Height - w / 2f) / 2f, w, w / 2f);
    }

    private static PointF Project(RectangleF map, double lat, double lon) =>
        new(map.X + (float)((lon + 180) / 360 * map.Width), map.Y + (float)((90 - lat) / 180 * map.Height));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var map = MapRect();
        if (map.Width < 20) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (var frame = Theme.RoundedRect(map, 8f))
        {
            using (var ocean = new SolidBrush(Ocean))
                g.FillPath(ocean, frame);
            // Everything from here on stays inside the rounded frame.
            g.SetClip(frame);
        }

        DrawGraticule(g, map);
        if (_route is not null) DrawRoute(g, map, _route);

        g.ResetClip();
        using var border = new Pen(Theme.Border);
        using var outline = Theme.RoundedRect(map, 8f);
        g.DrawPath(border, outline);
    }

    private static void DrawGraticule(Graphics g, RectangleF map)
    {
        using var grid = new Pen(Grid);
        using var equator = new Pen(Equator);
        for (var lon = -150; lon <= 150; lon += 30)
        {
            var x = Project(map, 0, lon).X;
            g.DrawLine(grid, x, map.Top, x, map.Bottom);
        }
        for (var lat = -60; lat <= 60; lat += 30)
        {
            var y = Project(map, lat, 0).Y;
            g.DrawLine(lat == 0 ? equator : grid, map.Left, y, map.Right, y);
        }
    }

    private void DrawRoute(Graphics g, RectangleF map, Route route)
    {
        var pieces = SplitAtAntimeridian(map, _path);
        // A wide translucent stroke under the line gives it a soft glow against the dark ocean.
        using (var glow = new Pen(Color.FromArgb(60, Theme.Accent), 7f) { LineJoin = LineJoin.Round })
        using (var line = new Pen(Theme.Accent, 2.2f) { LineJoin = LineJoin.Round })
        {
            foreach (var piece in pieces.Where(p => p.Count > 1))
            {
                g.DrawLines(glow, piece.ToArray());
                g.DrawLines(line, piece.ToArray());
            }
        }

        DrawAirport(g, map, route.From);
        DrawAirport(g, map, route.To);

        // The heading is taken on the map between the points either side of the midpoint, so the
        // plane follows the drawn line rather than the true course, which the projection bends.
        var mid = _path[_path.Count / 2];
        var before = _path[Math.Max(0, _path.Count / 2 - 1)];
        var after = _path[Math.Min(_path.Count - 1, _path.Count / 2 + 1)];
        var dLon = after.Longitude - before.Longitude;
        // A midpoint next to the antimeridian would otherwise see a jump of nearly 360°.
        if (dLon > 180) dLon -= 360;
        if (dLon < -180) dLon += 360;
        var dx = dLon / 360 * map.Width;
        var dy = -(after.Latitude - before.Latitude) / 180 * map.Height;
        var heading = (float)(Math.Atan2(dx, -dy) * 180 / Math.PI);
        var centre = Project(map, mid.Latitude, mid.Longitude);
        float size = Math.Max(9f, map.Width / 60f);
        // A dark copy just behind the plane keeps it readable where it crosses the route line.
        DrawPlane(g, new PointF(centre.X + 1.5f, centre.Y + 2f), heading, size, Color.FromArgb(140, 0, 0, 0));
        DrawPlane(g, centre, heading, size, Theme.Text);
    }

    // Cuts the path where it crosses ±180°: the piece runs to the edge at the crossing latitude
    // and the next one starts from the opposite edge, so no line spans the whole map.
    private static List<List<PointF>> SplitAtAntimeridian(RectangleF map, IReadOnlyList<GeoPoint> path)
    {
        var pieces = new List<List<PointF>> { new() };
        for (var i = 0; i < path.Count; i++)
        {
            var p = path[i];
            if (i > 0)
            {
                var prev = path[i - 1];
                var dLon = p.Longitude - prev.Longitude;
                if (Math.Abs(dLon) > 180)
                {
                    // Eastward over the line, for example 170° to -170°, leaves at +180 and comes
                    // back in at -180; westward is the mirror image.
                    double edge = dLon < 0 ? 180 : -180;
                    double unwrapped = p.Longitude + (dLon < 0 ? 360 : -360);
                    double t = (edge - prev.Longitude) / (unwrapped - prev.Longitude);
                    double lat = prev.Latitude + t * (p.Latitude - prev.Latitude);
                    pieces[^1].Add(Project(map, lat, edge));
                    pieces.Add([Project(map, lat, -edge)]);
                }
            }
            pieces[^1].Add(Project(map, p.Latitude, p.Longitude));
        }
        return pieces;
    }

    private static void DrawAirport(Graphics g, RectangleF map, Airport airport)
    {
        var at = Project(map, airport.Latitude, airport.Longitude);
        using (var ring = new SolidBrush(Theme.Text))
            g.FillEllipse(ring, at.X - 5.5f, at.Y - 5.5f, 11f, 11f);
        using (var dot = new SolidBrush(Theme.Accent))
            g.FillEllipse(dot, at.X - 3.5f, at.Y - 3.5f, 7f, 7f);

        // The code sits above-right of the dot, or on the other side when it would leave the map.
        var size = TextRenderer.MeasureText(airport.Code, Theme.SmallBold);
        float x = at.X + 8, y = at.Y - size.Height - 2;
        if (x + size.Width > map.Right - 4) x = at.X - 8 - size.Width;
        if (y < map.Top + 2) y = at.Y + 6;
        var box = new RectangleF(x - 3, y, size.Width + 6, size.Height);
        using (var back = new SolidBrush(Color.FromArgb(170, Ocean)))
        using (var pill = Theme.RoundedRect(box, 4f))
            g.FillPath(back, pill);
        TextRenderer.DrawText(g, airport.Code, Theme.SmallBold, Point.Round(new PointF(x, y)), Theme.Text, TextFormatFlags.NoPrefix);
    }

    // An airliner outline pointing up, as half-length units from the centre: the right half from
    // nose to tail, mirrored for the left.
    private static readonly PointF[] HalfPlane =
    [
        new(0f, -1f), new(0.07f, -0.93f), new(0.1f, -0.8f), new(0.1f, -0.26f),
        new(0.96f, 0.2f), new(0.96f, 0.32f), new(0.1f, 0.12f),
        new(0.08f, 0.62f), new(0.4f, 0.84f), new(0.4f, 0.95f), new(0.06f, 0.86f), new(0f, 0.98f)
    ];

    /// <summary>
    /// A filled airliner silhouette centred on <paramref name="centre"/>, nose towards
    /// <paramref name="headingDegrees"/> (0 up, 90 right); <paramref name="size"/> is about its
    /// half-length.
    /// </summary>
    public static void DrawPlane(Graphics g, PointF centre, float headingDegrees, float size, Color color)
    {
        var outline = HalfPlane.Concat(Enumerable.Reverse(HalfPlane).Skip(1).Select(p => new PointF(-p.X, p.Y)));
        double a = headingDegrees * Math.PI / 180;
        double cos = Math.Cos(a), sin = Math.Sin(a);
        // Rotated by hand rather than with a transform, so the caller's Graphics is left untouched.
        var points = outline.Select(p => new PointF(
            centre.X + (float)((p.X * cos - p.Y * sin) * size),
            centre.Y + (float)((p.X * sin + p.Y * cos) * size))).ToArray();
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var brush = new SolidBrush(color))
            g.FillPolygon(brush, points);
        g.SmoothingMode = smoothing;
    }
}
