/*
 * Lets the user either paste a boarding-pass barcode string and see it decoded, or fill a form
 * that builds a single-leg pass and encodes it. Both paths set the same shared state: _pass holds
 * the parsed pass and _barcode the exact text behind it. ShowPass renders the card, QR code and
 * field table from that state, and LayoutResult then positions the result controls. The mode
 * toggle swaps the visible input card and reruns the matching path, so the result pane always
 * reflects the visible mode. In create mode the encoded barcode is parsed back before display, so
 * the card shows what the QR code actually carries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FlightKit.Desktop;

internal sealed class BoardingPassPage : ToolPage
{
    /// <summary>
    /// Loaded into the input at the end of the constructor and again by the example button.
    /// </summary>
    private const string Example = "M2SAMPLE/ALEX         EABC123 YULFRAAC 0834 326J001A0025 14D>5181WW6225BAC 00141234560032A0141234567890 1AC AC 1234567890123    20KYLX58ZDEF456 FRAGVALH 3664 327C012C0002 12E2A0141234567890 1AC AC 1234567890123    2PCNWQ^164GIWVC5EH7JNT684FVNJ91W2QA4DVN5J8K4F0L0GEQ3DF5TGBN8709HKT5D3DW3GBHFCVHMY7J5T6HFR41W2QA4DVN5J8K4F0L0GE";

    private readonly ToggleBar _mode;
    private readonly CardPanel _readCard, _createCard;
    private readonly TextBox _input, _last, _first, _pnr, _airline, _flight, _seat, _sequence, _output;
    private readonly Label _readStatus;
    private readonly ComboBox _leg, _cabin;
    private readonly Label _legCaption;
    private readonly AirportPicker _from, _to;
    private readonly DateTimePicker _date;
    private readonly CheckBox _eticket;
    /// <summary>
    /// Order must stay aligned with the cabin combo items, because BuildFromForm indexes this array
    /// by the combo's SelectedIndex.
    /// </summary>
    private readonly static char[] CabinCodes = { 'F', 'J', 'W', 'Y' };
    private readonly CardPanel _result;
    private readonly BoardingPassCard _card;
    private readonly Label _empty;
    private readonly Label _fieldsTitle, _qrNote;
    private readonly TableView _fields;
    private readonly Button _savePng, _copyText;
    /// <summary>
    /// Null means the result pane shows its empty state; Decode clears it before every parse.
    /// </summary>
    private BoardingPass? _pass;
    /// <summary>
    /// Null when there is no pass or the barcode could not be QR-encoded; SavePng then does
    /// nothing.
    /// </summary>
    private QrCode? _qr;
    /// <summary>
    /// Set while the constructor assigns the default airports, so their AirportChanged handlers do
    /// not rebuild the pass halfway through.
    /// </summary>
    private bool _building;
    /// <summary>
    /// Only replaced on a successful parse or build, or emptied when a build fails; it feeds the QR
    /// code and the copy button.
    /// </summary>
    private string _barcode = "";

    public BoardingPassPage(MainForm host)
        : base(host, L.T("PassTitle"), L.T("PassSubtitle"))
    {
        // ---- mode toggle
        _mode = new ToggleBar();
        _mode.Add(L.T("ReadBarcode"));
        _mode.Add(L.T("CreatePass"));
        // Selected before any handler is attached, so no mode switch runs here.
        _mode.SelectedIndex = 0;

        var modeBar = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Theme.Background };
        _mode.Location = new Point(0, 0);
        modeBar.Controls.Add(_mode);

        // ---- read card
        const int pad = 22, w = 386;
        _readCard = InputCard(430);
        _readCard.Controls.Add(At(Heading(L.T("BarcodeText")), pad, 18));

        _input = Theme.MakeTextBox(w, "", Theme.Mono);
        _input.Multiline = true;
        _input.Height = 150;
        _input.ScrollBars = ScrollBars.Vertical;
        _input.Location = new Point(pad, 52);
        _input.PlaceholderText = L.T("BarcodePlaceholder");
        host.Tips.SetToolTip(_input, L.T("BarcodeTip"));

        // Paste trims only line breaks. Inner spaces are part of the fixed-width barcode fields and
        // must survive.
        var (example, paste, clear) = InputButtons(_input, pad, _input.Bottom + 10, '\r', '\n');

        _readStatus = Theme.MakeWrapLabel(L.T("BarcodeHint"), w);
        _readStatus.Location = new Point(pad, example.Bottom + 14);

        _legCaption = At(Caption(L.T("FlightLeg")), pad, _readStatus.Bottom + 40);
        _leg = Theme.MakeCombo(w);
        _leg.Location = new Point(pad, _legCaption.Bottom + 4);

        var scanNote = Theme.MakeWrapLabel(L.T("ScanNote"), w);
        scanNote.Location = new Point(pad, _leg.Bottom + 24);

        _readCard.Controls.AddRange(new Control[] { _input, example, paste, clear, _readStatus, _legCaption, _leg, scanNote });

        // ---- create card
        _createCard = InputCard(430);
        _createCard.Controls.Add(At(Heading(L.T("NewPass")), pad, 18));

        // Two columns with a 12 px gap: fw = (386 - 12) / 2 = 187.
        int y = 56, fw = (w - 12) / 2;
        _last = Field(L.T("LastName"), pad, y, fw, "MARTIN", 19);
        _first = Field(L.T("FirstName"), pad + fw + 12, y, fw, "CLAIRE", 18);
        y += 62;
        _pnr = Field(L.T("BookingRef"), pad, y, fw, "X7K2QP", 7);
        _airline = Field(L.T("AirlineCode"), pad + fw + 12, y, 80, "AF", 3);
        // Sits right of the 80 px airline box with a 12 px gap, so its width is fw - 92 = 95.
        _flight = Field(L.T("FlightNumber"), pad + fw + 12 + 92, y, fw - 92, "6", 5);
        host.Tips.SetToolTip(_airline, L.T("AirlineCodeTip"));
        y += 62;

        _createCard.Controls.Add(At(Caption(L.T("From")), pad, y));
        _from = At(new AirportPicker(w) { NoMatchText = L.T("NoAirportFound"), PlaceholderText = L.T("AirportPlaceholder") }, pad, y + 18);
        y += 18 + _from.Height + 8;
        _createCard.Controls.Add(At(Caption(L.T("To")), pad, y));
        _to = At(new AirportPicker(w) { NoMatchText = L.T("NoAirportFound"), PlaceholderText = L.T("AirportPlaceholder") }, pad, y + 18);
        y += 18 + _to.Height + 8;

        _createCard.Controls.Add(At(Caption(L.T("FlightDate")), pad, y));
        _date = At(Theme.MakeDate(fw), pad, y + 18);
        _date.Value = DateTime.Today.AddDays(14);
        _createCard.Controls.Add(At(Caption(L.T("Cabin")), pad + fw + 12, y));
        _cabin = At(Theme.MakeCombo(fw), pad + fw + 12, y + 20);
        foreach (char code in CabinCodes)
        {
            _cabin.Items.Add($"{CabinName(BoardingPass.CabinOf(code))} ({code})");
        }
        _cabin.SelectedIndex = 3; // economy
        y += 62;

        _seat = Field(L.T("Seat"), pad, y, fw, "34C", 4);
        _sequence = Field(L.T("CheckInSeq"), pad + fw + 12, y, fw, "112", 5);
        y += 62;
        _eticket = At(Theme.MakeCheck(L.T("ETicket")), pad, y);
        _eticket.Checked = true;
        y += 34;

        _createCard.Controls.Add(At(Caption(L.T("BarcodeText")), pad, y));
        _output = Theme.MakeTextBox(w, "", Theme.Mono);
        _output.ReadOnly = true;
        _output.Multiline = true;
        _output.Height = 52;
        _output.Location = new Point(pad, y + 18);
        _createCard.Controls.AddRange(new Control[] { _from, _to, _date, _cabin, _eticket, _output });
        _createCard.Controls.Add(At(new Panel { Height = 10, Width = 10, BackColor = Theme.Surface }, pad, _output.Bottom + 10));
        _createCard.Visible = false;

        // ---- result
        _result = new CardPanel { Dock = DockStyle.Fill, AutoScroll = true };
        _empty = Theme.MakeWrapLabel(L.T("PassEmpty"), 500, Theme.Body, Theme.TextMuted);
        _card = new BoardingPassCard();
        _qrNote = Theme.MakeEllipsisLabel(L.T("QrNote"), 400, Theme.Small, Theme.TextMuted);
        _savePng = Theme.MakeButton(L.T("SaveQr"), primary: true);
        _copyText = Theme.MakeButton(L.T("CopyBarcode"));
        _fieldsTitle = Heading(L.T("AllFields"));
        _fields = new TableView { RowHeight = 30 };
        _fields.Columns.Add(new TableView.Column(L.T("ColField"), 1.3f));
        _fields.Columns.Add(new TableView.Column(L.T("ColValue"), 2.4f, mono: true));
        _fields.Columns.Add(new TableView.Column(L.T("ColCode"), 1.1f));
        // Copies the row's second cell, the value column.
        _fields.RowClicked += (row, _) => host.Copy(row.Cells[1]);
        _result.Controls.AddRange(new Control[] { _empty, _card, _qrNote, _savePng, _copyText, _fieldsTitle, _fields });
        _result.Resize += (_, _) => LayoutResult();

        var middle = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        middle.Controls.Add(_result);
        middle.Controls.Add(Spacer(DockStyle.Left, 16));
        middle.Controls.Add(_readCard);
        middle.Controls.Add(_createCard);

        AddBody(middle, modeBar);

        // Rerunning the matching path keeps _pass in step with the card the user now sees.
        _mode.SelectedChanged += (_, _) =>
        {
            bool read = _mode.SelectedIndex == 0;
            _readCard.Visible = read;
            _createCard.Visible = !read;
            if (read) Decode(); else BuildFromForm();
        };
        _input.TextChanged += (_, _) => Decode();
        example.Click += (_, _) => _input.Text = Example;

        // Changing the leg only re-renders; the barcode is not parsed again.
        _leg.SelectedIndexChanged += (_, _) => ShowPass();
        _from.AirportChanged += (_, _) => BuildFromForm();
        _to.AirportChanged += (_, _) => BuildFromForm();
        _date.ValueChanged += (_, _) => BuildFromForm();
        _cabin.SelectedIndexChanged += (_, _) => BuildFromForm();
        _eticket.CheckedChanged += (_, _) => BuildFromForm();

        _savePng.Click += (_, _) => SavePng();
        _copyText.Click += (_, _) => host.Copy(_barcode);

        // Default form: Paris -> New York.
        _building = true;
        // Done inside the _building guard so the two AirportChanged events do not each trigger a
        // build.
        _from.Airport = Airports.Find("CDG");
        _to.Airport = Airports.Find("JFK");
        _building = false;
        // Raises TextChanged, so the page opens with the example already decoded.
        _input.Text = Example;

        // Adds a caption and, 18 px below it, an upper-casing text box to the create card; every
        // edit rebuilds the pass.
        TextBox Field(string caption, int fx, int fy, int fieldWidth, string value, int maxLength)
        {
            _createCard.Controls.Add(At(Caption(caption), fx, fy));
            var box = At(Theme.MakeTextBox(fieldWidth, value, null), fx, fy + 18);
            box.MaxLength = maxLength;
            box.CharacterCasing = CharacterCasing.Upper;
            _createCard.Controls.Add(box);
            box.TextChanged += (_, _) => BuildFromForm();
            return box;
        }
    }

    private void Decode()
    {
        // Leading blanks and trailing line breaks are dropped before parsing, as the library does;
        // trailing blanks are barcode data. The trimmed text is what becomes _barcode and feeds the
        // QR code.
        string text = _input.Text.TrimStart().TrimEnd('\r', '\n');
        // Cleared first so a failed parse leaves nothing from the previous barcode on screen.
        _pass = null;
        if (text.Length == 0)
        {
            _readStatus.Text = L.T("BarcodeHint");
            _readStatus.ForeColor = Theme.TextMuted;
        }
        else if (BoardingPass.TryParse(text, out var pass))
        {
            _pass = pass;
            _barcode = text;
            _readStatus.Text = L.T("BarcodeOk", pass.Legs.Count, text.Length);
            _readStatus.ForeColor = Theme.Green;
        }
        else
        {
            _readStatus.Text = L.T("BarcodeBad");
            _readStatus.ForeColor = Theme.Danger;
        }

        // The status text varies in length, so the leg caption and combo are moved to sit below
        // its fitted height.
        Theme.FitHeight(_readStatus);
        _legCaption.Top = _readStatus.Bottom + 20;
        _leg.Top = _legCaption.Bottom + 4;

        _leg.Items.Clear();
        if (_pass is not null)
        {
            for (int i = 0; i < _pass.Legs.Count; i++)
            {
                var leg = _pass.Legs[i];
                _leg.Items.Add(L.T("LegItem", i + 1, leg.From, leg.To, $"{leg.OperatingCarrier} {leg.FlightNumberDisplay}"));
            }
        }
        // The leg picker is shown only for multi-leg passes; a single leg needs no choice.
        bool multi = _pass is not null && _pass.Legs.Count > 1;
        _legCaption.Visible = multi;
        _leg.Visible = multi;
        // After Items.Clear the selection is -1, so setting 0 raises SelectedIndexChanged, whose
        // handler calls ShowPass; with no pass that event never fires, so ShowPass is called
        // directly.
        if (_pass is not null)
        {
            _leg.SelectedIndex = 0;
        }
        else
        {
            ShowPass();
        }
    }

    /// <summary>Builds a single leg from the create form and shows it.</summary>
    private void BuildFromForm()
    {
        // Nothing is built in read mode or while defaults are being assigned.
        if (_building || _mode.SelectedIndex != 1)
        {
            return;
        }

        string ln = _last.Text.Trim();
        string fn = _first.Text.Trim();
        // Trim('/') drops the separator when one name is empty: "MARTIN" + "/" + "" gives
        // "MARTIN"; two empty names give "".
        string passenger = (ln + "/" + fn).Trim('/');

        var pass = new BoardingPass
        {
            PassengerName = passenger,
            ElectronicTicketIndicator = _eticket.Checked ? 'E' : ' ',
        };
        pass.Legs.Add(new BoardingPassLeg
        {
            PnrCode = _pnr.Text.Trim(),
            From = _from.Airport?.Iata ?? "",
            To = _to.Airport?.Iata ?? "",
            OperatingCarrier = _airline.Text.Trim(),
            FlightNumber = _flight.Text.Trim(),
            DayOfYear = _date.Value.DayOfYear,
            FlightDate = _date.Value.Date,
            CompartmentCode = CabinCodes[Math.Max(0, _cabin.SelectedIndex)],
            Seat = _seat.Text.Trim(),
            CheckInSequence = _sequence.Text.Trim(),
            PassengerStatus = '1',
        });

        // The card shows the pass read back from the barcode, so it matches the QR code. When
        // Encode rejects the form, or its barcode does not read back (an airport without an IATA
        // code), the output box is emptied and the result pane shows its empty state.
        try
        {
            _barcode = pass.Encode();
            _pass = BoardingPass.Parse(_barcode, _date.Value);
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            _barcode = "";
            _pass = null;
        }

        _output.Text = _barcode;
        ShowPass();
    }

    private void ShowPass()
    {
        // A pass without legs counts as nothing to show.
        bool have = _pass is not null && _pass.Legs.Count > 0;
        foreach (Control c in _result.Controls)
        {
            // Either only the empty-state label is visible, or every control except it.
            c.Visible = have ? c != _empty : c == _empty;
        }
        if (!have)
        {
            _qr = null;
            LayoutResult();
            return;
        }

        var pass = _pass!;
        // A built pass has one leg, so create mode always uses index 0; in read mode a -1
        // selection also falls back to 0.
        int idx = _mode.SelectedIndex == 0 ? Math.Max(0, _leg.SelectedIndex) : 0;
        // Math.Min keeps the index within the current pass's legs.
        var leg = pass.Legs[Math.Min(idx, pass.Legs.Count - 1)];

        try
        {
            // Encodes the whole barcode text, not just the selected leg; when encoding throws
            // ArgumentException the card is shown without a QR code.
            _qr = QrCode.Encode(_barcode, QrErrorCorrection.Medium);
        }
        catch (ArgumentException)
        {
            _qr = null;
        }

        var from = leg.FromAirport;
        var to = leg.ToAirport;
        // Trim removes the joining space when the carrier or the number is empty.
        string flight = (leg.OperatingCarrier + " " + leg.FlightNumberDisplay).Trim();
        // Uses the full date when the leg has one (for example "5 Mar" in the current culture);
        // otherwise only the day-of-year number is shown.
        string date = leg.FlightDate is DateTime d
            ? d.ToString("d MMM", CultureInfo.CurrentCulture)
            : leg.DayOfYear.ToString(CultureInfo.InvariantCulture);
        // Gives "MARTIN / CLAIRE", or just the last name when no first name is set.
        string who = pass.FirstName.Length > 0 ? pass.LastName + " / " + pass.FirstName : pass.LastName;

        _card.View = new PassView
        {
            Title = L.T("BoardingPassTitle"),
            Airline = leg.OperatingCarrier,
            PassengerLabel = L.T("Passenger"),
            Passenger = who.Length > 0 ? who : "—",
            FromCode = leg.From,
            FromCity = from?.City ?? "",
            ToCode = leg.To,
            ToCity = to?.City ?? "",
            Fields = new[]
            {
                (L.T("Flight"), flight),
                (L.T("Date"), date),
                (L.T("Seat"), leg.SeatDisplay.Length > 0 ? leg.SeatDisplay : "—"),
                (L.T("Cabin"), CabinName(leg.Cabin)),
                (L.T("BookingRefShort"), leg.PnrCode.Length > 0 ? leg.PnrCode : "—"),
            },
            StubLine = flight + "  ·  " + leg.SeatDisplay +
                       (leg.CheckInSequenceDisplay.Length > 0 ? "  ·  #" + leg.CheckInSequenceDisplay : ""),
            Qr = _qr,
        };
        Host.Tips.SetToolTip(_card, L.T("QrNote"));

        // ---- field table
        var rows = new List<TableView.Row>();
        // Group rows carry a single cell and act as section titles.
        void Group(string title) => rows.Add(new TableView.Row(new[] { title }) { IsGroup = true });
        void Add(string label, string? value, string code = "")
        {
            // Blank or null values add no row, so optional fields missing from the pass simply do
            // not appear.
            if (string.IsNullOrWhiteSpace(value)) return;
            rows.Add(new TableView.Row(new[] { label, value, code }) { Tooltip = L.T("ClickToCopy") });
        }

        Group(L.T("GroupPassenger"));
        Add(L.T("Passenger"), who, pass.PassengerName);
        // An unchecked indicator is a space, which Trim turns into an empty code.
        Add(L.T("ETicket"), pass.ElectronicTicketIndicator == 'E' ? L.T("Yes") : L.T("No"), pass.ElectronicTicketIndicator.ToString().Trim());
        Add(L.T("PassengerType"), pass.PassengerDescriptionText, pass.PassengerDescription?.ToString() ?? "");
        Add(L.T("CheckInSource"), pass.SourceOfCheckInText, pass.SourceOfCheckIn?.ToString() ?? "");
        Add(L.T("IssuedBy"), JoinNonEmpty(pass.IssuingAirline, pass.SourceOfIssuanceText), pass.SourceOfIssuance?.ToString() ?? "");
        Add(L.T("IssueDate"), pass.IssueDate is DateTime issued ? ToolPage.DateText(issued) : null, pass.DateOfIssue ?? "");
        Add(L.T("DocumentType"),
            pass.DocumentType == 'B' ? L.T("DocBoardingPass")
            : pass.DocumentType == 'I' ? L.T("DocItinerary")
            : pass.DocumentType?.ToString(), pass.DocumentType?.ToString() ?? "");
        // Tags are joined by two spaces; with no tags the text is empty and the row is skipped.
        Add(L.T("BagTags"), string.Join("  ", new[] { pass.BaggageTag, pass.BaggageTag2, pass.BaggageTag3 }.Where(t => !string.IsNullOrEmpty(t))));
        Add(L.T("BcbpVersion"), pass.Version?.ToString(CultureInfo.InvariantCulture));

        // The title carries the leg number and count only for multi-leg passes.
        Group(pass.Legs.Count > 1 ? L.T("GroupLegN", idx + 1, pass.Legs.Count) : L.T("GroupFlight"));
        Add(L.T("BookingRef"), leg.PnrCode);
        Add(L.T("From"), from is null ? leg.From : $"{from.City} — {from.Name}", leg.From);
        Add(L.T("To"), to is null ? leg.To : $"{to.City} — {to.Name}", leg.To);
        Add(L.T("Flight"), flight, leg.FlightNumber);
        Add(L.T("FlightDate"), leg.FlightDate is DateTime fd ? ToolPage.DateText(fd) : null,
            leg.DayOfYear.ToString("000", CultureInfo.InvariantCulture));
        Add(L.T("Cabin"), CabinName(leg.Cabin), leg.CompartmentCode.ToString());
        Add(L.T("Seat"), leg.SeatDisplay, leg.Seat);
        Add(L.T("CheckInSeq"), leg.CheckInSequenceDisplay, leg.CheckInSequence);
        Add(L.T("Status"), leg.PassengerStatusText, leg.PassengerStatus.ToString());
        Add(L.T("TicketNumber"), leg.TicketNumber);
        Add(L.T("MarketingAirline"), leg.MarketingCarrier);
        Add(L.T("FrequentFlyer"), JoinNonEmpty(leg.FrequentFlyerAirline, leg.FrequentFlyerNumber));
        Add(L.T("BaggageAllowance"), BaggageText(leg.FreeBaggageAllowance), leg.FreeBaggageAllowance ?? "");
        Add(L.T("FastTrack"), leg.FastTrack == 'Y' ? L.T("Yes") : leg.FastTrack == 'N' ? L.T("No") : null, leg.FastTrack?.ToString() ?? "");
        Add(L.T("Selectee"), leg.SelecteeIndicator?.ToString(), "");
        // Known codes get a text, any other character is shown as it is, and null skips the row.
        Add(L.T("DocVerification"),
            leg.InternationalDocumentVerification switch
            {
                '0' => L.T("DocNotRequired"),
                '1' => L.T("DocRequired"),
                '2' => L.T("DocDone"),
                char c => c.ToString(),
                null => null,
            },
            leg.InternationalDocumentVerification?.ToString() ?? "");
        Add(L.T("AirlineData"), leg.AirlineUse, "");

        // The security group appears only when a security data type is present, and it shows the
        // data's length rather than its content.
        if (pass.SecurityDataType is not null)
        {
            Group(L.T("GroupSecurity"));
            Add(L.T("SecurityData"), L.T("SecurityDataValue", (pass.SecurityData ?? "").Length), pass.SecurityDataType.Value.ToString());
        }

        _fields.SetRows(rows);
        LayoutResult();
    }

    /// <summary>
    /// Joins the non-blank parts with a middle dot, for example ("AF", "123") gives "AF  ·  123";
    /// with none it returns null so that Add skips the row.
    /// </summary>
    private static string JoinNonEmpty(params string?[] parts)
    {
        var kept = parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        return kept.Count == 0 ? null! : string.Join("  ·  ", kept);
    }

    /// <summary>
    /// Splits leading digits from the unit: "20K" gives "20 kg", "1L" gives "1 lb" and "2PC" the
    /// localized pieces text. A code with no leading digits or an unknown unit comes back trimmed
    /// but otherwise unchanged.
    /// </summary>
    private static string? BaggageText(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        string c = code!.Trim();
        string num = new(c.TakeWhile(char.IsDigit).ToArray());
        string unit = c[num.Length..];
        if (num.Length == 0) return c;
        return unit switch
        {
            "K" => $"{num} kg",
            "L" => $"{num} lb",
            "PC" => L.T("Pieces", num),
            _ => c,
        };
    }

    /// <summary>
    /// The localization key is "Cabin" followed by the enum member's name.
    /// </summary>
    private static string CabinName(Cabin cabin) => L.T("Cabin" + cabin);

    private void SavePng()
    {
        if (_qr is null)
        {
            return;
        }
        using var dialog = new SaveFileDialog
        {
            Filter = "PNG (*.png)|*.png",
            FileName = "boarding-pass-qr.png",
            Title = L.T("SaveQr"),
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
        {
            return;
        }
        // For a QR size of 25 the image is (25 + 8) * 10 = 330 px square.
        int pixels = (_qr.Size + 8) * 10; // 4-module quiet zone, 10 px per module
        try
        {
            using var bitmap = new System.Drawing.Bitmap(pixels, pixels);
            using (var g = System.Drawing.Graphics.FromImage(bitmap))
            {
                g.Clear(System.Drawing.Color.White);
                for (int y = 0; y < _qr.Size; y++)
                {
                    for (int x = 0; x < _qr.Size; x++)
                    {
                        if (_qr[x, y])
                        {
                            // Each dark module is drawn offset by the four-module quiet zone, 10
                            // px per module.
                            g.FillRectangle(System.Drawing.Brushes.Black, (x + 4) * 10, (y + 4) * 10, 10, 10);
                        }
                    }
                }
            }
            bitmap.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png);
            Host.ShowStatus(L.T("Saved", dialog.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.ExternalException)
        {
            Host.ShowStatus(L.T("SaveFailed"));
        }
    }

    private void LayoutResult()
    {
        int w = _result.ClientSize.Width;
        // Layout is skipped while the pane is too narrow, for example before it gets its first
        // real size.
        if (w < 300)
        {
            return;
        }
        const int pad = 22;
        int cw = w - pad * 2;
        // AutoScroll offsets child positions, so the layout starts from the scrolled origin.
        var origin = _result.AutoScrollPosition;
        _empty.Location = new Point(pad, 24) + (Size)origin;
        _empty.Width = cw;
        Theme.FitHeight(_empty);

        // The card is capped at 860 px wide with a fixed 270 px height; the buttons and table are
        // stacked below its bottom edge.
        _card.Bounds = new Rectangle(pad - 4, 16 + origin.Y, Math.Min(cw + 8, 860), 270);
        int top = _card.Bottom + 10;
        _savePng.Location = new Point(pad, top);
        _copyText.Location = new Point(_savePng.Right + 8, top);
        // The note fills the rest of the button row but keeps at least 80 px.
        _qrNote.Bounds = new Rectangle(_copyText.Right + 14, top + 8, Math.Max(80, pad + cw - _copyText.Right - 14), _qrNote.Height);

        _fieldsTitle.Location = new Point(pad, _savePng.Bottom + 22);
        // The table is sized to its full content height, so the pane's AutoScroll handles
        // scrolling rather than the table.
        _fields.Bounds = new Rectangle(pad - 6, _fieldsTitle.Bottom + 8, cw + 12, _fields.ContentHeight);
    }
}
