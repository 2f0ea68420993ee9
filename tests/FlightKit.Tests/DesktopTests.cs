/*
 * Runs the real main window and pokes at its private controls by reflection. Each test gets a
 * fresh form that the constructor shows in English and pumps messages for; Dispose closes it and
 * restores English. Field reads a private instance field by name, Page finds the page of one type
 * among the form's pages, and Click calls the protected OnMouseClick directly and then pumps
 * messages, so handlers and the repaints and layouts they queue have run before an assertion.
 * Tests then set control values and read back labels, tiles and fields.
 */
using System.Reflection;
using System.Windows.Forms;
using FlightKit.Desktop;

// The desktop tests share one UI thread's message queue and the saved language: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlightKit.Tests;

/// <summary>Drives the real main window under Xvfb, through the controls each page shows.</summary>
public sealed class DesktopTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test starts from a newly
    /// created window.
    /// </summary>
    private readonly MainForm _form;

    public DesktopTests()
    {
        // Saved before the form is built, so its texts are in English, which literal expectations
        // such as "light rain" and "7 h 30 min" need.
        L.Save("en");
        _form = new MainForm();
        _form.Show();
        // Lets the show and layout messages run so the first assertion sees a laid-out window.
        Application.DoEvents();
    }

    public void Dispose()
    {
        _form.Dispose();
        // The language test saves French, and the saved choice persists for a later start, so it
        // is reset here.
        L.Save("en");
    }

    /// <summary>
    /// A wrong field name leaves GetField null and the call throws NullReferenceException; a wrong
    /// T throws InvalidCastException.
    /// </summary>
    internal static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>
    /// Single throws unless exactly one page of that type exists.
    /// </summary>
    private T Page<T>() where T : ToolPage => Field<List<ToolPage>>(_form, "_pages").OfType<T>().Single();

    /// <summary>A left click at a point of a control, as the mouse gives it.</summary>
    private static void Click(Control control, int x, int y)
    {
        // Calling the handler directly skips mouse down and up, so a test can pass a point outside
        // the control and let the control's own bounds check decide.
        typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(control, [new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)]);
        Application.DoEvents();
    }

    private static void ClickRow(TableView table, int row)
    {
        // Assumes the rows end one pixel above ContentHeight: with ContentHeight 301, 3 rows of 30
        // start at 210, and row 0 is clicked at y 225.
        int header = table.ContentHeight - 1 - Field<List<TableView.Row>>(table, "_rows").Count * table.RowHeight;
        Click(table, 20, header + row * table.RowHeight + table.RowHeight / 2);
    }

    /// <summary>
    /// Reads the stored value text, not what was painted.
    /// </summary>
    private static string Tile(StatTile tile) => Field<string>(tile, "_value");

    [Fact]
    public void SidebarShowsTheClickedPage()
    {
        var nav = Field<NavList>(_form, "_nav");
        Assert.True(Page<RoutePage>().Visible);
        // The sidebar is treated as 56-pixel rows, so y 132 is the third entry, index 2.
        Click(nav, 60, 2 * 56 + 20);
        Assert.Equal(2, _form.CurrentPage);
        // A press dragged off the sidebar before its release opens nothing.
        Click(nav, 60, -20);
        Click(nav, nav.Width + 40, 20);
        Assert.Equal(2, _form.CurrentPage);
        Assert.True(Page<WeatherPage>().Visible);
        Assert.False(Page<RoutePage>().Visible);
        Assert.Equal(L.T("StatusHint"), Field<Label>(_form, "_status").Text);
    }

    [Fact]
    public void RoutePageShowsParisToNewYork()
    {
        var page = Page<RoutePage>();
        // A fixed July date keeps the UTC offsets checked below stable.
        Field<DateTimePicker>(page, "_date").Value = new DateTime(2025, 7, 1);
        Assert.Equal(("CDG", "JFK"), (page.From!.Iata, page.To!.Iata));
        // A press on a match that is dragged off the list before its release picks nothing.
        var picker = Field<AirportPicker>(page, "_from");
        Field<TextBox>(picker, "_box").Text = "tokyo";
        var matches = Field<Control>(picker, "_list");
        // A point to the right of the list, outside it, must not pick a match.
        Click(matches, matches.Width + 40, 10);
        Assert.Equal("CDG", page.From!.Iata);
        Click(matches, 10, 10);
        Assert.Equal("Tokyo", page.From!.City);
        page.SetAirports(Airports.Get("CDG"), Airports.Get("JFK"));
        // The minus signs expected here and in the offsets are U+2212, not hyphens.
        Assert.Equal("5,834 km", Tile(Field<StatTile>(page, "_distance")));
        Assert.Equal("7 h 30 min", Tile(Field<StatTile>(page, "_duration")));
        Assert.Equal("292° WNW", Tile(Field<StatTile>(page, "_course")));
        Assert.Equal("−6 h", Tile(Field<StatTile>(page, "_difference")));
        Assert.Contains("(UTC+2)", Field<Label>(page, "_depart").Text);
        Assert.Contains("(UTC−4)", Field<Label>(page, "_arrive").Text);

        // A longer flight time lands on the next day; a missing airport shows the prompt.
        Field<NumericUpDown>(page, "_hours").Value = 20;
        Assert.Contains("+1", Field<Label>(page, "_dayChange").Text);
        // A change made while the result is scrolled keeps the title at the top of the content.
        _form.Size = _form.MinimumSize;
        var result = (ScrollableControl)Field<Control>(page, "_title").Parent;
        result.AutoScrollPosition = new System.Drawing.Point(0, 80);
        Field<NumericUpDown>(page, "_hours").Value = 21;
        Assert.Equal(16, Field<Control>(page, "_title").Top - result.AutoScrollPosition.Y);
        page.SetAirports(Airports.Get("JFK"), null);
        Assert.True(Field<Label>(page, "_empty").Visible);
    }

    [Fact]
    public void AirportsPageSendsAnAirportToTheRoutePage()
    {
        // y 76 is the second sidebar entry, the airports page.
        Click(Field<NavList>(_form, "_nav"), 60, 56 + 20);
        var page = Page<AirportsPage>();
        Field<TextBox>(page, "_search").Text = "xqzxqz";
        Assert.Equal(L.T("AirportsNoMatch"), Field<Label>(page, "_listNote").Text);
        // A new list starts at the top, even when the one before it was scrolled down.
        Field<TextBox>(page, "_search").Text = "international";
        // Scrolled after a broad search; the narrower search must put the list back at the top.
        Field<Panel>(page, "_listPanel").AutoScrollPosition = new System.Drawing.Point(0, 1000);
        Field<TextBox>(page, "_search").Text = "lax";
        var list = Field<TableView>(page, "_list");
        Assert.Equal(0, list.Top);
        ClickRow(list, 0);
        Assert.Equal("LAX", Field<Airport>(page, "_shown").Iata);
        Assert.Contains(Field<List<Airport>>(page, "_neighbours"), a => a.Iata != "LAX");

        // The airport is sent as destination; the form switches to page 0 and keeps CDG as origin.
        Field<Button>(page, "_asDestination").PerformClick();
        Application.DoEvents();
        Assert.Equal(0, _form.CurrentPage);
        Assert.True(Page<RoutePage>().Visible);
        Assert.Equal(("CDG", "LAX"), (_form.RouteFrom!.Iata, _form.RouteTo!.Iata));
    }

    [Fact]
    public void WeatherPageDecodesAMetarForARunway()
    {
        var page = Page<WeatherPage>();
        // Wind 300° at 20 kt, gusting 30, with a broken ceiling at 800 ft. Against runway 270 the
        // 30° angle gives 20 × cos 30° ≈ 17 kt along and 20 × sin 30° = 10 kt across, using the
        // steady wind, not the gust.
        Field<TextBox>(page, "_input").Text = "METAR LFPG 201030Z 30020G30KT 6000 -RA BKN008 12/10 Q1008";
        Assert.Equal("IFR", Field<Control>(page, "_category").Text);
        Assert.Contains("light rain", Field<Label>(page, "_plain").Text);
        Field<NumericUpDown>(page, "_runway").Value = 270;
        Assert.StartsWith("17 kt", Tile(Field<StatTile>(page, "_along")));
        Assert.StartsWith("10 kt", Tile(Field<StatTile>(page, "_cross")));

        // A TAF pasted without its leading word is still read as a TAF.
        Field<TextBox>(page, "_input").Text = "LFPG 201100Z 2012/2118 24012KT 9999 SCT030";
        Assert.Equal(L.T("WeatherReadTaf", 1), Field<Label>(page, "_status").Text);

        // Text that is no weather report sets the error status.
        Field<TextBox>(page, "_input").Text = "good morning from the tower";
        Assert.Equal(L.T("WeatherBad"), Field<Label>(page, "_status").Text);
    }

    [Fact]
    public void BoardingPassPageReadsTheExample()
    {
        // y 188 is the fourth sidebar entry, index 3.
        Click(Field<NavList>(_form, "_nav"), 60, 3 * 56 + 20);
        var page = Page<BoardingPassPage>();
        var leg = Field<ComboBox>(page, "_leg");
        Assert.Equal(2, leg.Items.Count);
        var card = Field<BoardingPassCard>(page, "_card");
        Assert.Equal(("YUL", "FRA", "SAMPLE / ALEX"), (card.View!.FromCode, card.View.ToCode, card.View.Passenger));
        Assert.NotNull(card.View.Qr);
        // Another leg picked while the result is scrolled keeps the card at the top of the content.
        var result = (ScrollableControl)card.Parent;
        result.AutoScrollPosition = new System.Drawing.Point(0, 300);
        // Setting SelectedIndex raises the change, so the card shows the second leg.
        leg.SelectedIndex = 1;
        Assert.Equal(16, card.Top - result.AutoScrollPosition.Y);
        Assert.Equal(("FRA", "GVA"), (card.View!.FromCode, card.View.ToCode));
        var rows = Field<List<TableView.Row>>(Field<TableView>(page, "_fields"), "_rows");
        Assert.Contains(rows, r => r.IsGroup && r.Cells[0] == "Flight 2 of 2");
        Assert.Contains(rows, r => r.Cells.Length > 1 && r.Cells[1] == "LH 3664");

        var input = Field<TextBox>(page, "_input");
        // Trailing blanks of the airline's data are part of the barcode that the QR code carries.
        input.Text = "M1MARTIN/CLAIRE       EX7K2QP CDGJFKAF 0006 366Y034C0112 104AB  ";
        // The barcode keeps the text as typed, trailing spaces included.
        Assert.Equal(input.Text, Field<string>(page, "_barcode"));
        // The first 40 characters alone do not read as a pass, so the error and the empty prompt
        // show.
        input.Text = BoardingPassTests.Example.Substring(0, 40);
        Assert.Equal(L.T("BarcodeBad"), Field<Label>(page, "_readStatus").Text);
        Assert.True(Field<Label>(page, "_empty").Visible);
    }

    [Fact]
    public void BoardingPassPageCreatesAPass()
    {
        var page = Page<BoardingPassPage>();
        var mode = Field<ToggleBar>(page, "_mode");
        // ToggleBar segments share one width, so three quarters of the width lands in the second
        // of two segments.
        Click(mode, mode.Width * 3 / 4, mode.Height / 2);
        Field<DateTimePicker>(page, "_date").Value = new DateTime(2025, 7, 1);
        Field<TextBox>(page, "_seat").Text = "1a";
        // Day of year as three digits: 2025 is not a leap year, so 1 July is 31+28+31+30+31+30+1 =
        // 182. The seat "1a" appears as "001A".
        string day = new DateTime(2025, 7, 1).DayOfYear.ToString("000");
        Assert.Equal($"M1MARTIN/CLAIRE       EX7K2QP CDGJFKAF 0006 {day}Y001A0112 100", Field<TextBox>(page, "_output").Text);
        var card = Field<BoardingPassCard>(page, "_card");
        Assert.Equal(("CDG", "JFK", "MARTIN / CLAIRE"), (card.View!.FromCode, card.View.ToCode, card.View.Passenger));
        Assert.NotNull(card.View.Qr);
        // An airport without an IATA code gives a barcode that does not read back: no pass.
        Field<AirportPicker>(page, "_from").Airport = Airports.Find("CYAV");
        Assert.Equal("", Field<TextBox>(page, "_output").Text);
        Assert.Null(Field<BoardingPass?>(page, "_pass"));
    }

    [Fact]
    public void CompensationPageGivesTheAmounts()
    {
        // y 244 is the fifth sidebar entry, index 4.
        Click(Field<NavList>(_form, "_nav"), 60, 4 * 56 + 20);
        var page = Page<CompensationPage>();
        var amount = Field<Label>(page, "_amount");
        // Zero minutes leave the delay at whole hours.
        Field<NumericUpDown>(page, "_delayMinutes").Value = 0;
        // Paris to New York, 3 hours late: band 3, which the airline may halve.
        Assert.Equal("€300", amount.Text);
        Field<NumericUpDown>(page, "_delayHours").Value = 2;
        // Two hours is below the three-hour threshold, so nothing is paid.
        Assert.Equal("€0", amount.Text);

        var disruption = Field<ComboBox>(page, "_disruption");
        // A change made while the result is scrolled keeps the amount at the top of the content.
        _form.Size = _form.MinimumSize;
        var result = (ScrollableControl)amount.Parent;
        result.AutoScrollPosition = new System.Drawing.Point(0, 60);
        Field<NumericUpDown>(page, "_delayMinutes").Value = 5;
        Assert.Equal(14, amount.Top - result.AutoScrollPosition.Y);

        // The second disruption choice pays 600; 20 days' notice then brings it to nothing.
        disruption.SelectedIndex = 1;
        Assert.Equal("€600", amount.Text);
        Field<NumericUpDown>(page, "_notice").Value = 20;
        Assert.Equal("€0", amount.Text);

        // The third choice pays 600 until the volunteered box is ticked.
        disruption.SelectedIndex = 2;
        Assert.Equal("€600", amount.Text);
        Field<CheckBox>(page, "_volunteered").Checked = true;
        Assert.Equal("€0", amount.Text);
    }

    [Fact]
    public void FormattersOfThePages()
    {
        // Offsets use the U+2212 minus and drop zero minutes; 20 seconds shows as "0 h", and
        // 359.6° rounds round to 0° N.
        Assert.Equal("UTC", ToolPage.Utc(TimeSpan.Zero));
        Assert.Equal("UTC+1", ToolPage.Utc(TimeSpan.FromHours(1)));
        Assert.Equal("UTC−5:30", ToolPage.Utc(TimeSpan.FromHours(-5.5)));
        Assert.Equal("+5 h 45 min", ToolPage.Offset(TimeSpan.FromMinutes(345)));
        Assert.Equal("0 h", ToolPage.Offset(TimeSpan.FromSeconds(20)));
        Assert.Equal("45 min", ToolPage.Duration(TimeSpan.FromMinutes(45)));
        Assert.Equal("0° N", ToolPage.Course(359.6));
    }

    [Fact]
    public void LanguageSwitchReopensTheWindowInThatLanguage()
    {
        Click(Field<NavList>(_form, "_nav"), 60, 3 * 56 + 20);
        var language = Field<Panel>(_form, "_header").Controls.OfType<ComboBox>().Single();
        // Choosing French hides the window and flags LanguageChanged; DoEvents lets that handler
        // finish.
        language.SelectedIndex = Array.FindIndex(L.Languages, l => l.Code == "fr");
        Application.DoEvents();
        Assert.True(_form.LanguageChanged);
        Assert.False(_form.Visible);
        Assert.Equal(("fr", "Trajet"), (L.Current, L.T("NavRoute")));
        // The choice is saved: a new start of the program reads it back.
        Assert.Equal("fr", typeof(L).GetMethod("Detect", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null));

        // The page index given to the constructor reopens the window on the same page.
        using var reopened = new MainForm(_form.CurrentPage);
        Assert.Equal(3, reopened.CurrentPage);
        // Relies on the page's layout: the first label inside its second child is the title.
        Assert.Equal(L.T("PassTitle"), Field<List<ToolPage>>(reopened, "_pages")[3].Controls[1].Controls.OfType<Label>().First().Text);
        Assert.NotEqual("Boarding pass", L.T("PassTitle"));
    }

    [Fact]
    public void EveryTextHasAllLanguagesWithTheSamePlaceholders()
    {
        // The private table maps each text key to a language code and its text.
        var text = (Dictionary<string, Dictionary<string, string>>)typeof(L)
            .GetField("Text", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Placeholders are sorted, so "{1} … {0}" and "{0} … {1}" both give "{0},{1}" and word
        // order may differ by language.
        string Holes(string s) => string.Join(",", System.Text.RegularExpressions.Regex.Matches(s, @"\{\d+\}").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).OrderBy(v => v));
        foreach (var pair in text)
        {
            var (key, row) = (pair.Key, pair.Value);
            // Each row must have every language, in the same order as L.Languages.
            Assert.Equal(L.Languages.Select(l => l.Code), row.Keys);
            Assert.All(row.Values, v => Assert.Equal(Holes(row["en"]), Holes(v)));
            Assert.All(row.Values, v => Assert.False(string.IsNullOrWhiteSpace(v), key));
        }
        // Every enum member needs a "Reason" or "Cabin" text key, so a new member without a text
        // fails here.
        Assert.All(Enum.GetNames(typeof(CompensationReason)), r => Assert.True(text.ContainsKey("Reason" + r)));
        Assert.All(Enum.GetNames(typeof(Cabin)), c => Assert.True(text.ContainsKey("Cabin" + c)));
    }
}
