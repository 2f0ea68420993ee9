
/*
 * Keeps a results card in step with a form of two airport pickers, a local departure date and
 * time, and a flight time in hours and minutes. Every input change ends in Recalculate, which
 * reads the route from Route.Between and fills the title, map, four stat tiles and the departure
 * and arrival lines, then calls LayoutResult. A change of airport first runs ResetEstimate, which
 * refills the hours and minutes while _updating is set, so their change handlers do not
 * recalculate halfway through; the caller then recalculates once. LayoutResult places the result
 * views from the card's client size and scroll position.
 */
namespace FlightKit.Desktop;

/// <summary>
/// Distance between two airports, the flight's duration and the moment the aircraft actually lifts off.
/// </summary>
internal sealed class RoutePage : ToolPage
{
    /// <summary>
    /// Each pair becomes a shortcut button, and the result of Airports.Find is passed straight to
    /// SetAirports.
    /// </summary>
    private static readonly (string From, string To)[] Examples =
        [("CDG", "JFK"), ("LHR", "SIN"), ("FRA", "NRT"), ("SYD", "LAX"), ("MAD", "GRU")];

    private readonly AirportPicker _from;
    private readonly AirportPicker _to;
    private readonly DateTimePicker _date;
    private readonly DateTimePicker _time;
    private readonly NumericUpDown _hours;
    private readonly NumericUpDown _minutes;

    private readonly CardPanel _result;
    private readonly Label _cities, _empty, _depart, _arrive, _dayChange, _note;
    private readonly FlapText _title;
    private readonly WorldMap _map;
    private readonly StatTile _distance, _duration, _course, _difference;

    // Filling the times for a new route must not recompute while they are being set.
    private bool _updating;

    /// <summary>
    /// The input card is laid out top to bottom with a running y offset. Headings, captions and the
    /// swap button are added to the card at once, while the fields are added in one AddRange
    /// further down. Event handlers are wired only after every control exists, and the closing
    /// SetAirports call fills in a first route.
    /// </summary>
    public RoutePage(MainForm host) : base(host, L.T("RouteTitle"), L.T("RouteSubtitle"))
    {
        var inputs = InputCard(392);
        const int cardX = 22, width = 344;
        int y = 18;

        inputs.Controls.Add(At(Heading(L.T("Route")), cardX, y));
        y += 38;

        inputs.Controls.Add(At(Caption(L.T("From")), cardX, y));
        y += 18;
        _from = At(new AirportPicker(width) { NoMatchText = L.T("NoAirportFound"), PlaceholderText = L.T("AirportPlaceholder") }, cardX, y);
        _from.SetTooltip(Host.Tips, L.T("AirportSearchTip"));
        y += _from.Height + 10;

        inputs.Controls.Add(At(Caption(L.T("To")), cardX, y));

        var swap = Theme.MakeButton($"⇅ {L.T("Swap")}");
        swap.Height = 26;
        swap.Font = Theme.Small;
        swap.Width = Theme.FitWidth(swap);
        // Right-aligned to the end of the pickers and raised 6 px so it sits level with the "To"
        // caption.
        swap.Location = new Point(cardX + width - swap.Width, y - 6);
        Host.Tips.SetToolTip(swap, L.T("SwapTip"));
        inputs.Controls.Add(swap);
        y += 18;

        _to = At(new AirportPicker(width) { NoMatchText = L.T("NoAirportFound"), PlaceholderText = L.T("AirportPlaceholder") }, cardX, y);
        _to.SetTooltip(Host.Tips, L.T("AirportSearchTip"));
        y += _to.Height + 16;

        inputs.Controls.Add(At(Caption(L.T("DepartureLocal")), cardX, y));
        y += 18;

        _date = At(Theme.MakeDate(220), cardX, y);
        _time = At(Theme.MakeDate(110), cardX + 234, y);
        _time.Format = DateTimePickerFormat.Custom;
        _time.CustomFormat = "HH:mm";
        _time.ShowUpDown = true;
        var now = DateTime.Now;
        _date.Value = now.Date;
        // Only the time of day is read from this picker later, so the date part here has no
        // effect.
        _time.Value = now.Date.AddHours(10).AddMinutes(30);
        y += 42;

        inputs.Controls.Add(At(Caption(L.T("FlightTime")), cardX, y));
        y += 18;

        _hours = At(Theme.MakeNumber(70, 0, 30, 2), cardX, y);
        var unitH = At(Theme.MakeLabel(L.T("UnitHours"), Theme.Body, Theme.TextMuted), cardX + 76, y + 5);
        _minutes = At(Theme.MakeNumber(70, 0, 55, increment: 5), cardX + 76 + unitH.PreferredWidth + 10, y);
        var unitM = At(Theme.MakeLabel(L.T("UnitMinutes"), Theme.Body, Theme.TextMuted), _minutes.Right + 6, y + 5);

        var estimate = Theme.MakeButton(L.T("UseEstimate"));
        estimate.Height = 28;
        estimate.Location = new Point(cardX + width - estimate.Width, y);
        Host.Tips.SetToolTip(estimate, L.T("UseEstimateTip"));
        y += 40;

        _note = Theme.MakeWrapLabel(L.T("EstimateNote"), width);
        _note.Location = new Point(cardX, y);
        y += _note.Height + 18;

        inputs.Controls.Add(At(Caption(L.T("Examples")), cardX, y));
        y += 20;

        var examples = new FlowLayoutPanel
        {
            Location = new Point(cardX - 3, y),
            Width = width + 6,
            Height = 80,
            BackColor = Theme.Surface
        };
        foreach (var (from, to) in Examples)
        {
            var shortcut = Theme.MakeButton($"{from} → {to}");
            shortcut.Height = 28;
            shortcut.Font = Theme.Small;
            shortcut.Width = Theme.FitWidth(shortcut);
            shortcut.Margin = new Padding(3);
            // The pair is captured per button, so each shortcut keeps its own airports.
            shortcut.Click += (_, _) => SetAirports(Airports.Find(from), Airports.Find(to));
            examples.Controls.Add(shortcut);
        }

        inputs.Controls.AddRange([_from, _to, _date, _time,
            _hours, unitH, _minutes, unitM, estimate, _note, examples]);

        _result = new CardPanel { Dock = DockStyle.Fill, AutoScroll = true };

        _title = new FlapText(20f) { BackColor = Theme.Surface };
        _cities = Theme.MakeEllipsisLabel("", 400, Theme.Body, Theme.TextMuted);
        _empty = Theme.MakeLabel(L.T("PickTwoAirports"), Theme.Body, Theme.TextMuted);
        _map = new WorldMap();
        _distance = new StatTile { Caption = L.T("Distance") };
        _duration = new StatTile { Caption = L.T("FlightTime") };
        _course = new StatTile { Caption = L.T("InitialCourse") };
        _difference = new StatTile { Caption = L.T("TimeDifference") };
        _depart = Theme.MakeEllipsisLabel("", 400, Theme.Value, Theme.Text);
        _arrive = Theme.MakeEllipsisLabel("", 400, Theme.Value, Theme.Text);
        _dayChange = Theme.MakeLabel("", Theme.SmallBold, Theme.Warning);

        Host.Tips.SetToolTip(_course, L.T("CourseTip"));
        Host.Tips.SetToolTip(_map, L.T("MapTip"));

        _result.Controls.AddRange([_title, _cities, _empty, _map,
            _distance, _duration, _course, _difference, _depart, _arrive, _dayChange]);
        // The layout depends on the card's client size, so it is redone on every resize.
        _result.Resize += (_, _) => LayoutResult();

        AddBody(_result, Spacer(DockStyle.Left, 16), inputs);

        // A new airport replaces the flight time with the route's estimate before recalculating.
        // Any manual hours or minutes are lost.
        _from.AirportChanged += (_, _) => { ResetEstimate(); Recalculate(); };
        _to.AirportChanged += (_, _) => { ResetEstimate(); Recalculate(); };
        swap.Click += (_, _) => SetAirports(_to.Airport, _from.Airport);
        // Restores the estimate after manual edits, taking the same path as an airport change.
        estimate.Click += (_, _) => { ResetEstimate(); Recalculate(); };
        _date.ValueChanged += (_, _) => Recalculate();
        _time.ValueChanged += (_, _) => Recalculate();
        _hours.ValueChanged += (_, _) => Recalculate();
        _minutes.ValueChanged += (_, _) => Recalculate();

        SetAirports(Airports.Find("CDG"), Airports.Find("JFK"));
    }

    public Airport? From => _from.Airport;
    public Airport? To => _to.Airport;

    /// <summary>
    /// Both pickers are set while _updating is true, so any recalculation started by their change
    /// events is skipped. ResetEstimate and Recalculate then run once, with both airports in place.
    /// </summary>
    public void SetAirports(Airport? from, Airport? to)
    {
        _updating = true;
        _from.Airport = from;
        _to.Airport = to;
        _updating = false;
        ResetEstimate();
        Recalculate();
    }

    // New airports, new estimate: the flight time is refilled from the route's estimate.
    private void ResetEstimate()
    {
        // If either airport is missing, the user's current hours and minutes are left as they are.
        if (_from.Airport is null || _to.Airport is null) return;

        var time = Route.Between(_from.Airport, _to.Airport).EstimatedFlightTime;
        bool wasUpdating = _updating;
        _updating = true;
        // The cast truncates, and the result is capped at the picker's maximum. For example, an
        // estimate of 7 h 48 min gives 7 hours and 48 − 48 % 5 = 45 minutes, which keeps the
        // minutes on the 5-minute step.
        _hours.Value = Math.Min(_hours.Maximum, (int)time.TotalHours);
        _minutes.Value = time.Minutes - time.Minutes % 5;
        // Restoring the saved flag, rather than clearing it, keeps any suppression set by an outer
        // caller.
        _updating = wasUpdating;
    }

    private void Recalculate()
    {
        if (_updating) return;

        var from = _from.Airport;
        var to = _to.Airport;
        bool ready = from is not null && to is not null;

        // With both airports set, every view except the empty message is shown. Otherwise only the
        // empty message is shown.
        foreach (Control view in _result.Controls) view.Visible = ready ? view != _empty : view == _empty;
        if (!ready)
        {
            // Layout still runs so the empty message gets its position.
            LayoutResult();
            return;
        }

        var route = Route.Between(from!, to!);
        _title.SetParts([from!.Code, to!.Code]);

        _cities.Text = $"{from!.City}, {from.Country}  →  {to!.City}, {to.Country}";
        Host.Tips.SetToolTip(_cities, $"{from.Name}  →  {to.Name}");
        _map.ShowRoute(route);

        _distance.Set($"{Int(route.DistanceKm)} km",
            $"{Int(route.DistanceMiles)} mi  ·  {Int(route.DistanceNauticalMiles)} NM");

        // The duration comes from the spin boxes, not from the estimate. The estimate appears only
        // as the tile's subtitle.
        var actual = TimeSpan.FromHours((double)_hours.Value) + TimeSpan.FromMinutes((double)_minutes.Value);
        _duration.Set(Duration(actual), L.T("EstimateIs", Duration(route.EstimatedFlightTime)));
        _course.Set(Course(route.InitialBearing), L.T("ArrivingCourse", Course(route.FinalBearing)));

        // The calendar date comes from one picker and the time of day from the other, combined
        // into one local departure value.
        var chosen = _date.Value.Date + _time.Value.TimeOfDay;
        var schedule = route.Schedule(chosen, actual);
        // The difference is taken at the departure instant, so a daylight-saving shift at either
        // end is taken into account.
        var difference = route.TimeDifference(schedule.Departure);
        _difference.Set(Offset(difference), L.T("TimeDifferenceSub", to.City));

        // If either airport lacks a time zone, the departure tooltip adds a note saying so.
        bool zoned = from.TimeZone is not null && to.TimeZone is not null;
        _depart.Text = L.T("DepartsAt", DateTimeText(schedule.Departure), from.City, Utc(schedule.Departure.Offset));
        _arrive.Text = L.T("ArrivesAt", DateTimeText(schedule.Arrival), to.City, Utc(schedule.Arrival.Offset));

        Host.Tips.SetToolTip(_depart, _depart.Text + (zoned ? "" : "\n" + L.T("ZoneUnknown")));
        Host.Tips.SetToolTip(_arrive, _arrive.Text);

        // For example, DayChange 1 gives "NextDay" with "+1", and −1 gives "PreviousDay" with
        // "-1". Zero leaves the text empty, and LayoutResult then gives the arrival line the full
        // width.
        _dayChange.Text = schedule.DayChange == 0 ? ""
            : L.T(schedule.DayChange > 0 ? "NextDay" : "PreviousDay",
                  schedule.DayChange > 0 ? $"+{schedule.DayChange}" : schedule.DayChange.ToString());

        Host.ShowStatus(L.T("RouteStatus", from.Code, to.Code, Int(route.DistanceKm)));
        LayoutResult();
    }

    private void LayoutResult()
    {
        int width = _result.ClientSize.Width;
        int height = _result.ClientSize.Height;
        // Below 300 px the earlier positions are kept as they are.
        if (width < 300) return;

        const int padding = 22;
        int content = width - 2 * padding;
        // AutoScroll offsets child positions, so the title is placed relative to the scrolled
        // origin and the rest follows it.
        var origin = _result.AutoScrollPosition;

        _empty.Location = new Point(padding, 24) + (Size)origin;
        _title.Location = new Point(padding, 16) + (Size)origin;
        // No scroll offset is added here, because _title.Bottom already includes it.
        _cities.Bounds = new Rectangle(padding, _title.Bottom + 8, content, _cities.Height);

        int y = _cities.Bottom + 12;

        // Four cards in a row on wide windows, two per row on narrow ones, always in order.
        int columns = content >= 640 ? 4 : 2;
        int gap = 12;
        // This gives one row for four columns and two rows for two columns.
        int rows = 4 / columns;
        // The tiles take 92 px on wide layouts, and 2 × 92 + 12 = 196 px on narrow ones.
        int cardsHeight = rows * 92 + (rows - 1) * gap;

        // The map takes the height left after the header, the tiles and the fixed allowances, but
        // never less than 220 px. For example, a height of 700, y of 80 and four columns give 700
        // − 80 − 92 − 114 = 414.
        int mapHeight = Math.Max(220, height - y - cardsHeight - 70 - 44);
        _map.Bounds = new Rectangle(padding, y, content, mapHeight);
        y = _map.Bottom + 14;

        // For example, 700 px of content with four columns gives (700 − 36) / 4 = 166 px per tile.
        int tile = (content - (columns - 1) * gap) / columns;
        var tiles = new[] { _distance, _duration, _course, _difference };
        for (int i = 0; i < tiles.Length; i++)
        {
            // Tile i goes to column i % columns and row i / columns. With two columns, the course
            // tile starts the second row.
            tiles[i].Bounds = new Rectangle(
                padding + (i % columns) * (tile + gap),
                y + (i / columns) * (92 + gap),
                tile, 92);
        }

        y = y + cardsHeight + 14;
        // Right-aligned on the arrival line, which starts 30 px below the departure line.
        _dayChange.Location = new Point(padding + content - _dayChange.PreferredWidth, y + 34);
        // The arrival line is narrowed by the label's width plus a gap, so its ellipsis stops
        // before the label.
        int arriveWidth = content - (_dayChange.Text.Length > 0 ? _dayChange.PreferredWidth + 12 : 0);
        _depart.Bounds = new Rectangle(padding, y, content, _depart.Height);
        _arrive.Bounds = new Rectangle(padding, y + 30, arriveWidth, _arrive.Height);
    }
}
