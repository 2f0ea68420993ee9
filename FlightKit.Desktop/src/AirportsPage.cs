using System.Globalization;

namespace FlightKit.Desktop;

/// <summary>
/// Looks airports up by name, city or code, or lists a country's airports, and shows one airport's
/// codes, position, local time and nearest neighbours.
/// </summary>
internal sealed class AirportsPage : ToolPage
{
    private const int SearchLimit = 50;

    private readonly TextBox _search;
    private readonly ComboBox _country;
    private readonly Label _listNote;
    private readonly Panel _listPanel;
    private readonly TableView _list;

    private readonly CardPanel _result;
    private readonly Label _empty, _name, _nearestTitle;
    private readonly FlapText _code;
    private readonly Button _asOrigin, _asDestination;
    private readonly (Label Caption, Label Value)[] _facts;
    private readonly TableView _nearest;

    // Country codes in the combo's item order, so SelectedIndex maps straight to a code.
    private readonly List<string> _countryCodes = [];
    // The airports behind the rows of each table, in row order: RowClicked gives only the index.
    private List<Airport> _listed = [];
    private List<Airport> _neighbours = [];
    private Airport? _shown;

    // Clearing the search box or the combo on behalf of the other must not list anything itself.
    private bool _updating;

    public AirportsPage(MainForm host) : base(host, L.T("AirportsTitle"), L.T("AirportsSubtitle"))
    {
        // A little wider than the other pages' cards, so the four columns of the list stay legible.
        var inputs = InputCard(420);
        const int cardX = 22, width = 376;
        int y = 18;

        inputs.Controls.Add(At(Heading(L.T("AirportsFind")), cardX, y));
        y += 38;

        _search = At(Theme.MakeTextBox(width, "", null), cardX, y);
        _search.PlaceholderText = L.T("AirportsSearchPlaceholder");
        Host.Tips.SetToolTip(_search, L.T("AirportSearchTip"));
        y += _search.Height + 16;

        inputs.Controls.Add(At(Caption(L.T("AirportsBrowse")), cardX, y));
        y += 18;
        _country = At(Theme.MakeCombo(width), cardX, y);
        _country.MaxDropDownItems = 20;
        foreach (var country in Countries.All)
        {
            _countryCodes.Add(country.Key);
            _country.Items.Add(country.Value);
        }
        y += _country.Height + 16;

        _listNote = At(Theme.MakeEllipsisLabel(L.T("AirportsNoMatch"), width, Theme.Small, Theme.TextMuted), cardX, y);
        y += _listNote.Height + 6;

        // The table grows to show every row (a large country has several hundred airports), so it
        // scrolls inside its own panel and the search box above stays in view.
        _listPanel = new Panel { Location = new Point(cardX, y), Width = width, AutoScroll = true, BackColor = Theme.Surface };
        _list = new TableView { RowHeight = 28 };
        // The code column fits a four-letter ICAO code, shown for airports without an IATA code.
        _list.Columns.Add(new TableView.Column(L.T("AirportsColCode"), 1.2f, mono: true));
        _list.Columns.Add(new TableView.Column(L.T("AirportsColName"), 2.4f));
        _list.Columns.Add(new TableView.Column(L.T("AirportsColCity"), 1.4f));
        _list.Columns.Add(new TableView.Column(L.T("AirportsColCountry"), 1.2f));
        _listPanel.Controls.Add(_list);

        inputs.Controls.AddRange([_search, _country, _listNote, _listPanel]);
        // The list takes the card's height below the inputs, but never less than 160 px; past that
        // the card itself scrolls.
        inputs.Resize += (_, _) => SizeList(inputs.ClientSize.Height - _listPanel.Top - 18);

        _result = new CardPanel { Dock = DockStyle.Fill, AutoScroll = true };

        _empty = Theme.MakeLabel(L.T("AirportsEmpty"), Theme.Body, Theme.TextMuted);
        _code = new FlapText(20f) { BackColor = Theme.Surface };
        _name = Theme.MakeEllipsisLabel("", 400, Theme.Medium, Theme.Text);
        _asOrigin = Theme.MakeButton(L.T("AirportsAsOrigin"), primary: true);
        _asDestination = Theme.MakeButton(L.T("AirportsAsDestination"));
        _asOrigin.Width = Theme.FitWidth(_asOrigin);
        _asDestination.Width = Theme.FitWidth(_asDestination);
        Host.Tips.SetToolTip(_asOrigin, L.T("AirportsAsOriginTip"));
        Host.Tips.SetToolTip(_asDestination, L.T("AirportsAsDestinationTip"));

        // One caption and value per line, in the order Show fills the values.
        _facts = new[]
        {
            L.T("AirportsCity"), L.T("AirportsRegion"), L.T("AirportsCountry"), L.T("AirportsIata"), L.T("AirportsIcao"),
            L.T("AirportsElevation"), L.T("AirportsPosition"), L.T("AirportsTimeZone"), L.T("AirportsLocalTime")
        }.Select(text => (Caption(text), Theme.MakeEllipsisLabel("", 400, Theme.Body, Theme.Text))).ToArray();

        _nearestTitle = Heading(L.T("AirportsNearest"));
        _nearest = new TableView { RowHeight = 30 };
        _nearest.Columns.Add(new TableView.Column(L.T("AirportsColCode"), 0.9f, mono: true));
        _nearest.Columns.Add(new TableView.Column(L.T("AirportsColName"), 2.6f));
        _nearest.Columns.Add(new TableView.Column(L.T("AirportsColCity"), 1.6f));
        _nearest.Columns.Add(new TableView.Column(L.T("Distance"), 1f));

        _result.Controls.AddRange([_empty, _code, _name, _asOrigin, _asDestination, _nearestTitle, _nearest]);
        foreach (var (caption, value) in _facts) _result.Controls.AddRange([caption, value]);
        _result.Resize += (_, _) => LayoutResult();

        AddBody(_result, Spacer(DockStyle.Left, 16), inputs);

        _search.TextChanged += (_, _) =>
        {
            if (_updating) return;
            // A search replaces a country listing, so the combo no longer describes the table.
            _updating = true;
            _country.SelectedIndex = -1;
            _updating = false;
            List(Airports.Search(_search.Text, SearchLimit));
        };
        _country.SelectedIndexChanged += (_, _) =>
        {
            if (_updating || _country.SelectedIndex < 0) return;
            _updating = true;
            _search.Text = "";
            _updating = false;
            List(Airports.InCountry(_countryCodes[_country.SelectedIndex]));
        };
        _list.RowClicked += (_, index) => Show(_listed[index]);
        _nearest.RowClicked += (_, index) => Show(_neighbours[index]);
        // OpenRoute takes two airports, but the Route page shows its prompt for a missing one, so
        // the other end is passed on as it is, even when it is not set yet.
        _asOrigin.Click += (_, _) => { if (_shown is not null) Host.OpenRoute(_shown, Host.RouteTo!); };
        _asDestination.Click += (_, _) => { if (_shown is not null) Host.OpenRoute(Host.RouteFrom!, _shown); };
        // The local time is taken when an airport is shown, so it is refreshed on coming back to
        // the page.
        VisibleChanged += (_, _) => { if (Visible && _shown is not null) Show(_shown); };

        List([]);
        Show(null);
    }

    private void List(IReadOnlyList<Airport> airports)
    {
        _listed = [.. airports];
        _list.SetRows(_listed.Select(a => new TableView.Row([a.Code, a.Name, a.City, a.Country]) { Tooltip = a.ToString() }));
        _listNote.Text = _listed.Count == 0 ? L.T("AirportsNoMatch") : L.T("AirportsListed", Int(_listed.Count));
        _listNote.ForeColor = _listed.Count == 0 ? Theme.TextMuted : Theme.TextSoft;
        _listPanel.AutoScrollPosition = Point.Empty;
        SizeList(_listPanel.Height);
    }

    private void SizeList(int height)
    {
        _listPanel.Height = Math.Max(160, height);
        // The table is as tall as its rows and leaves room for the panel's vertical scroll bar, so
        // no horizontal bar appears. It keeps its place under the panel's scroll offset.
        _list.Bounds = new Rectangle(0, _listPanel.AutoScrollPosition.Y, _listPanel.Width - SystemInformation.VerticalScrollBarWidth, _list.ContentHeight);
    }

    private void Show(Airport? airport)
    {
        _shown = airport;
        foreach (Control view in _result.Controls) view.Visible = airport is null ? view == _empty : view != _empty;
        if (airport is null)
        {
            LayoutResult();
            return;
        }

        _code.SetParts(airport.Code);
        _name.Text = airport.Name;
        Host.Tips.SetToolTip(_name, airport.Name);

        var now = DateTimeOffset.UtcNow;
        var zone = airport.TimeZone;
        string[] values =
        [
            airport.City.Length > 0 ? airport.City : "—",
            airport.Region.Length > 0 ? airport.Region : "—",
            $"{airport.Country} ({airport.CountryCode})",
            airport.Iata.Length > 0 ? airport.Iata : "—",
            airport.Icao,
            $"{Int(airport.ElevationFeet)} ft  ·  {Int(airport.ElevationMeters)} m",
            Position(airport.Latitude, airport.Longitude),
            zone is null ? L.T("AirportsZoneUnknown") : airport.TimeZoneId,
            $"{DateTimeText(airport.ToLocalTime(now))}  ·  {Utc(airport.UtcOffset(now))}",
        ];
        for (int i = 0; i < _facts.Length; i++)
        {
            _facts[i].Value.Text = values[i];
            Host.Tips.SetToolTip(_facts[i].Value, values[i]);
        }
        // The time zone line, second to last, stands out when the zone is unknown and the local
        // time below it is really UTC.
        _facts[^2].Value.ForeColor = zone is null ? Theme.Warning : Theme.Text;

        // Nearest returns the airport itself first when it has an IATA code, and not at all when it
        // has none, so one extra is asked for and the airport is left out.
        _neighbours = [.. Airports.Nearest(airport.Latitude, airport.Longitude, 6).Where(a => a != airport).Take(5)];
        _nearest.SetRows(_neighbours.Select(a => new TableView.Row(
            [a.Code, a.Name, a.City, $"{Int(Geo.DistanceKm(airport.Latitude, airport.Longitude, a.Latitude, a.Longitude))} km"])
            { Tooltip = a.ToString() }));

        LayoutResult();
    }

    // Four decimals locate a point to about 10 m. The invariant culture keeps the decimal point,
    // since a decimal comma would be confused with the comma between the two coordinates.
    private static string Position(double latitude, double longitude)
        => string.Format(CultureInfo.InvariantCulture, "{0:0.0000}° {1}, {2:0.0000}° {3}",
            Math.Abs(latitude), latitude < 0 ? "S" : "N", Math.Abs(longitude), longitude < 0 ? "W" : "E");

    private void LayoutResult()
    {
        int width = _result.ClientSize.Width;
        // Below 300 px of client width the previous bounds are kept.
        if (width < 300) return;

        const int padding = 22, row = 28, captionWidth = 150;
        // AutoScroll offsets child positions, so they are placed relative to the scrolled origin.
        var origin = _result.AutoScrollPosition;
        int content = width - 2 * padding;

        _empty.Location = new Point(padding, 24) + (Size)origin;
        _code.Location = new Point(padding, 16) + (Size)origin;
        _name.Bounds = new Rectangle(padding + origin.X, _code.Bottom + 8, content, _name.Height);

        int y = _name.Bottom + 14;
        _asOrigin.Location = new Point(padding + origin.X, y);
        _asDestination.Location = new Point(_asOrigin.Right + 10, y);
        y = _asOrigin.Bottom + 18;

        foreach (var (caption, value) in _facts)
        {
            caption.Location = new Point(padding + origin.X, y + 3);
            value.Bounds = new Rectangle(padding + origin.X + captionWidth, y, content - captionWidth, value.Height);
            y += row;
        }

        _nearestTitle.Location = new Point(padding + origin.X, y + 16);
        _nearest.Bounds = new Rectangle(padding + origin.X, _nearestTitle.Bottom + 8, content, _nearest.ContentHeight);
    }
}
