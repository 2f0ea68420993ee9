/*
 * Builds a two-column tool page: an input card where the user picks origin, destination, carrier
 * region and disruption kind with disruption-specific fields, and a scrolling result card. Every
 * input change funnels into Recalculate, which turns the control values into a
 * CompensationRequest, asks CompensationCalculator for per-regime results and the best one, and
 * writes the headline amount plus an EU261 and a UK261 block. LayoutResult places the result
 * controls by hand, relative to the scroll offset, after each recalculation and on every resize.
 * ResultBlock is a custom-painted control whose MeasureHeight mirrors its OnPaint so layout and
 * drawing agree.
 */
using System.Globalization;

namespace FlightKit.Desktop;

/// <summary>Compensation for denied boarding, delay, cancellation or downgrade.</summary>
internal sealed class CompensationPage : ToolPage
{
    private readonly AirportPicker _from;
    private readonly AirportPicker _to;
    private readonly ComboBox _carrier;
    private readonly ComboBox _disruption;
    /// <summary>
    /// The three disruption panels share one location on the input card; the disruption combo's
    /// index decides which one is visible.
    /// </summary>
    private readonly Panel _delayPanel;
    private readonly Panel _cancelPanel;
    private readonly Panel _deniedPanel;

    private readonly NumericUpDown _delayHours;
    private readonly NumericUpDown _delayMinutes;
    private readonly NumericUpDown _notice;
    /// <summary>
    /// _earlier and _laterCancel sit on the cancel panel and _laterDenied on the denied-boarding
    /// panel; Recalculate reads whichever matches the chosen disruption.
    /// </summary>
    private readonly NumericUpDown _earlier;
    private readonly NumericUpDown _laterCancel;
    private readonly NumericUpDown _laterDenied;
    private readonly CheckBox _reroutedCancel;
    private readonly CheckBox _reroutedDenied;
    private readonly CheckBox _volunteered;
    private readonly CheckBox _extraordinary;
    private readonly Label _extraordinaryNote;

    /// <summary>
    /// Recalculate shows the children of _result as a group: only _empty while an airport is
    /// missing, every other child otherwise.
    /// </summary>
    private readonly CardPanel _result;
    private readonly Label _amount;
    private readonly Label _headline;
    private readonly Label _sub;
    private readonly Label _empty;
    private readonly Label _rightsTitle;
    private readonly Label _rights;
    private readonly Label _disclaimer;
    private readonly ResultBlock _eu;
    private readonly ResultBlock _uk;

    public CompensationPage(MainForm host) : base(host, L.T("CompTitle"), L.T("CompSubtitle"))
    {
        var input = InputCard(430);
        // y runs down the card; each section advances it by its 18 px caption plus the control
        // height and a gap.
        int x = 22, y = 18;
        int w = 386;

        input.Controls.Add(At(Heading(L.T("YourFlight")), x, y)); y += 38;

        input.Controls.Add(At(Caption(L.T("FromFirst")), x, y));
        _from = At(new AirportPicker(w) { NoMatchText = L.T("NoAirportFound"), PlaceholderText = L.T("AirportPlaceholder") }, x, y + 18);
        _from.SetTooltip(Host.Tips, L.T("AirportSearchTip"));
        y += 18 + _from.Height + 8;

        input.Controls.Add(At(Caption(L.T("FinalDestination")), x, y));
        _to = At(new AirportPicker(w) { NoMatchText = L.T("NoAirportFound"), PlaceholderText = L.T("AirportPlaceholder") }, x, y + 18);
        _to.SetTooltip(Host.Tips, L.T("AirportSearchTip"));
        y += 18 + _to.Height + 10;

        input.Controls.Add(At(Caption(L.T("AirlineBasedIn")), x, y));
        _carrier = At(Theme.MakeCombo(w), x, y + 18);
        _carrier.Items.AddRange([L.T("CarrierEu"), L.T("CarrierUk"), L.T("CarrierOther")]);
        _carrier.SelectedIndex = 0;
        Host.Tips.SetToolTip(_carrier, L.T("CarrierTip"));
        y += 60;

        input.Controls.Add(At(Caption(L.T("WhatHappened")), x, y));
        _disruption = At(Theme.MakeCombo(w), x, y + 18);
        _disruption.Items.AddRange([L.T("DisruptionDelay"), L.T("DisruptionCancel"), L.T("DisruptionDenied")]);
        _disruption.SelectedIndex = 0;
        y += 62;

        // Delay.
        _delayPanel = new Panel { Location = new Point(x, y), Width = w, BackColor = Theme.Surface };
        _delayPanel.Controls.Add(At(Caption(L.T("ArrivalDelay")), 0, 0));
        _delayHours = At(Theme.MakeNumber(70, 0, 72, 3), 0, 18);
        var hUnit = At(Theme.MakeLabel(L.T("UnitHours"), Theme.Body, Theme.TextMuted), 76, 23);
        // The minutes box is placed after the hours label's preferred width, so it moves with the
        // localized unit text.
        _delayMinutes = At(Theme.MakeNumber(70, 0, 55, 30, 5), 76 + hUnit.PreferredWidth + 10, 18);
        var mUnit = At(Theme.MakeLabel(L.T("UnitMinutes"), Theme.Body, Theme.TextMuted), _delayMinutes.Right + 6, 23);
        var delayNote = Theme.MakeWrapLabel(L.T("ArrivalDelayNote"), w);
        delayNote.Location = new Point(0, 56);
        _delayPanel.Controls.AddRange([_delayHours, hUnit, _delayMinutes, mUnit, delayNote]);
        // The panel ends just below the wrapped note, so a longer translation makes it taller.
        _delayPanel.Height = delayNote.Bottom + 4;

        // Cancelled.
        _cancelPanel = new Panel { Location = new Point(x, y), Width = w, BackColor = Theme.Surface };
        _cancelPanel.Controls.Add(At(Caption(L.T("NoticeDays")), 0, 0));
        _notice = At(Theme.MakeNumber(70, 0, 365, 3), 0, 18);
        _cancelPanel.Controls.Add(At(Theme.MakeLabel(L.T("UnitDays"), Theme.Body, Theme.TextMuted), 76, 23));
        _reroutedCancel = At(Theme.MakeCheck(L.T("OfferedOtherFlight")), 0, 58);
        _cancelPanel.Controls.Add(At(Caption(L.T("LeftEarlier")), 0, 88));
        _earlier = At(Theme.MakeNumber(70, 0, 48, 0, 0.5M), 0, 106); _earlier.DecimalPlaces = 1;
        _cancelPanel.Controls.Add(At(Theme.MakeLabel(L.T("UnitHours"), Theme.Body, Theme.TextMuted), 76, 111));
        _cancelPanel.Controls.Add(At(Caption(L.T("ArrivedLater")), w / 2, 88));
        _laterCancel = At(Theme.MakeNumber(70, 0, 72, 3, 0.5M), w / 2, 106); _laterCancel.DecimalPlaces = 1;
        _cancelPanel.Controls.Add(At(Theme.MakeLabel(L.T("UnitHours"), Theme.Body, Theme.TextMuted), w / 2 + 76, 111));
        _cancelPanel.Controls.AddRange([_notice, _reroutedCancel, _earlier, _laterCancel]);
        _cancelPanel.Height = 120 + 24;
        // Setting SelectedIndex to 0 earlier happened before any handler was attached, so the
        // initial visibility of the cancel and denied panels has to be set here by hand.
        _cancelPanel.Visible = false;

        // Denied boarding.
        _deniedPanel = new Panel { Location = new Point(x, y), Width = w, BackColor = Theme.Surface };
        _volunteered = At(Theme.MakeCheck(L.T("Volunteered")), 0, 0);
        _reroutedDenied = At(Theme.MakeCheck(L.T("OfferedOtherFlight")), 0, 30);
        _deniedPanel.Controls.Add(At(Caption(L.T("ArrivedLater")), 0, 60));
        _laterDenied = At(Theme.MakeNumber(70, 0, 72, 3, 0.5M), 0, 78); _laterDenied.DecimalPlaces = 1;
        _deniedPanel.Controls.Add(At(Theme.MakeLabel(L.T("UnitHours"), Theme.Body, Theme.TextMuted), 76, 83));
        _deniedPanel.Controls.AddRange([_volunteered, _reroutedDenied, _laterDenied]);
        _deniedPanel.Height = 116;
        _deniedPanel.Visible = false;

        // The panels overlap at the same y, so the space reserved is that of the tallest one,
        // keeping the checkbox clear whichever panel is shown.
        y += Math.Max(_delayPanel.Height, Math.Max(_cancelPanel.Height, _deniedPanel.Height)) + 12;

        _extraordinary = At(Theme.MakeCheck(L.T("Extraordinary")), x, y);
        _extraordinaryNote = Theme.MakeWrapLabel(L.T("ExtraordinaryNote"), w - 20);
        _extraordinaryNote.Location = new Point(x + 20, y + 26);

        input.Controls.AddRange([_from, _to, _carrier, _disruption, _delayPanel, _cancelPanel, _deniedPanel,
                                 _extraordinary, _extraordinaryNote]);
        input.Controls.Add(At(new Panel { Height = 12, Width = 10, BackColor = Theme.Surface }, x, _extraordinaryNote.Bottom + 6));

        _result = new CardPanel { Dock = DockStyle.Fill, AutoScroll = true };
        _empty = Theme.MakeLabel(L.T("PickTwoAirports"), Theme.Body, Theme.TextMuted);
        _amount = Theme.MakeLabel("", Theme.Display(44), Theme.AccentLight);
        _headline = Theme.MakeEllipsisLabel("", width: 500, font: Theme.Medium);
        _sub = Theme.MakeEllipsisLabel("", width: 500, font: Theme.Body, color: Theme.TextMuted);
        _eu = new ResultBlock();
        _uk = new ResultBlock();
        _rightsTitle = Heading(L.T("OtherRights"));
        _rights = Theme.MakeWrapLabel(L.T("OtherRightsText"), 500, color: Theme.TextSoft);
        _disclaimer = Theme.MakeWrapLabel(L.T("CompDisclaimer"), 500, Theme.Small, Theme.TextMuted);
        _result.Controls.AddRange([_empty, _amount, _headline, _sub, _eu, _uk, _rightsTitle, _rights, _disclaimer]);
        // The result card lays itself out again whenever its size changes, for example when the
        // window is resized.
        _result.Resize += (_, _) => LayoutResult();

        AddBody(_result, Spacer(DockStyle.Left, 16), input);

        // One shared handler routes every input change to Recalculate.
        EventHandler recalc = (_, _) => Recalculate();
        _from.AirportChanged += recalc;
        _to.AirportChanged += recalc;
        _carrier.SelectedIndexChanged += recalc;
        // Panel visibility is switched before Recalculate so the layout and values match the newly
        // chosen disruption.
        _disruption.SelectedIndexChanged += (_, _) =>
        {
            _delayPanel.Visible = _disruption.SelectedIndex == 0;
            _cancelPanel.Visible = _disruption.SelectedIndex == 1;
            _deniedPanel.Visible = _disruption.SelectedIndex == 2;
            Recalculate();
        };
        foreach (var n in new[] { _delayHours, _delayMinutes, _notice, _earlier, _laterCancel, _laterDenied })
            n.ValueChanged += recalc;
        foreach (var c in new[] { _reroutedCancel, _reroutedDenied, _volunteered, _extraordinary })
            c.CheckedChanged += recalc;

        // Defaults to CDG and JFK; if Find returns null the page shows the empty prompt instead.
        // Recalculate is called directly so the result card is filled without depending on whether
        // setting Airport raises AirportChanged.
        _from.Airport = Airports.Find("CDG");
        _to.Airport = Airports.Find("JFK");
        Recalculate();
    }

    /// <summary>
    /// Reads all inputs, asks the calculator, fills the headline labels and both regime blocks,
    /// then lays the card out again.
    /// </summary>
    private void Recalculate()
    {
        var from = _from.Airport;
        var to = _to.Airport;
        bool ready = from != null && to != null;

        foreach (Control c in _result.Controls)
            c.Visible = !ready ? c == _empty : c != _empty;

        // LayoutResult still runs on this path so _empty is positioned.
        if (!ready) { LayoutResult(); return; }

        // Combo indexes map to enums by position, with any other index falling to the last case.
        // Delay combines both boxes: 3 h and 30 min give 3.5 h. Any disruption index other than 1
        // reads the denied-boarding reroute controls.
        var request = new CompensationRequest
        {
            From = from!,
            To = to!,
            Carrier = _carrier.SelectedIndex switch { 0 => CarrierRegion.EuropeanUnion, 1 => CarrierRegion.UnitedKingdom, _ => CarrierRegion.Other },
            Disruption = _disruption.SelectedIndex switch { 0 => DisruptionType.Delay, 1 => DisruptionType.Cancellation, _ => DisruptionType.DeniedBoarding },
            ArrivalDelay = TimeSpan.FromHours((double)_delayHours.Value) + TimeSpan.FromMinutes((double)_delayMinutes.Value),
            NoticeDays = (int)_notice.Value,
            Rerouted = _disruption.SelectedIndex == 1 ? _reroutedCancel.Checked : _reroutedDenied.Checked,
            RerouteDepartedEarlier = TimeSpan.FromHours((double)_earlier.Value),
            RerouteArrivedLater = TimeSpan.FromHours((double)(_disruption.SelectedIndex == 1 ? _laterCancel.Value : _laterDenied.Value)),
            ExtraordinaryCircumstances = _extraordinary.Checked,
            Volunteered = _volunteered.Checked
        };

        // Runs after the request is built. Reroute timing fields are editable only when a reroute
        // is ticked, and volunteering locks the denied-boarding reroute controls.
        _earlier.Enabled = _laterCancel.Enabled = _reroutedCancel.Checked;
        _laterDenied.Enabled = _reroutedDenied.Checked && !_volunteered.Checked;
        _reroutedDenied.Enabled = !_volunteered.Checked;

        var results = CompensationCalculator.Calculate(request);
        var best = CompensationCalculator.Best(results);
        // Geo.DistanceKm works from the two airports' latitude and longitude and feeds only the
        // distance line below.
        double km = Geo.DistanceKm(from!.Latitude, from.Longitude, to!.Latitude, to.Longitude);

        // Three outcomes: no best result (a dash and a not-covered headline), an eligible amount,
        // or a zero amount in the best result's currency.
        if (best == null)
        {
            _amount.Text = "—";
            _amount.ForeColor = Theme.TextMuted;
            _headline.Text = L.T("NotCoveredHeadline");
        }
        else if (best.Eligible)
        {
            _amount.Text = Money(best.Amount, best.Currency);
            _amount.ForeColor = Theme.AccentLight;
            // The half variant of the headline is used when the best result reports it may be
            // halved; the regime name fills the placeholder.
            _headline.Text = L.T(best.MayBeHalved ? "MayBeEntitledHalf" : "MayBeEntitled", RegimeName(best.Regime));
        }
        else
        {
            _amount.Text = Money(0, best.Currency);
            _amount.ForeColor = Theme.TextMuted;
            _headline.Text = L.T("NoFixedCompensation");
        }
        // The band is appended only when a best result exists and its regime applies; the distance
        // part is always shown.
        _sub.Text = L.T("DistanceLine", Int(km), from.Code, to.Code)
                  + (best is not null && best.Applies ? "  ·  " + L.T("BandLine", best.Band) : "");
        Host.Tips.SetToolTip(_sub, L.T("BandTip"));

        // First expects Calculate to return an entry for each regime, even one that does not
        // apply; with no match it throws InvalidOperationException.
        Fill(_eu, results.First(r => r.Regime == CompensationRegime.EU261));
        Fill(_uk, results.First(r => r.Regime == CompensationRegime.UK261));

        LayoutResult();
    }

    /// <summary>
    /// Copies one regime result into a block: badge text and colour pick among does-not-apply,
    /// amount and no-compensation, and each reason code becomes a localized line.
    /// </summary>
    private void Fill(ResultBlock block, CompensationResult r)
    {
        block.Title = RegimeName(r.Regime) + "  —  " + L.T(r.Regime == CompensationRegime.EU261 ? "Eu261Area" : "Uk261Area");
        block.BadgeText = !r.Applies ? L.T("DoesNotApply")
                        : r.Eligible ? Money(r.Amount, r.Currency)
                        : L.T("NoCompensation");
        block.BadgeColor = !r.Applies ? Theme.TextMuted
                         : r.Eligible ? Theme.Green
                         : Theme.Warning;
        block.Lines = r.Reasons
            .Select(reason => L.T("Reason" + reason, Money(r.BandAmount, r.Currency), Money(r.BandAmount / 2, r.Currency)))
            .ToList();
        block.Dimmed = !r.Applies;
        // The properties only store values, so the block is told to repaint here.
        block.Invalidate();
    }

    /// <summary>
    /// Any regime other than EU261 is labelled UK261.
    /// </summary>
    private static string RegimeName(CompensationRegime regime) => regime == CompensationRegime.EU261 ? "EU261" : "UK261";

    /// <summary>
    /// GBP gets a pound sign and every other currency a euro sign, in the current culture's
    /// currency pattern. Whole amounts drop decimals: 600 uses C0, 137.5 uses C2.
    /// </summary>
    private static string Money(decimal amount, string currency)
    {
        // Changing the symbol on a clone keeps the change local to this call rather than on the
        // shared culture object.
        var format = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
        format.CurrencySymbol = currency == "GBP" ? "£" : "€";
        return amount.ToString(amount % 1 == 0 ? "C0" : "C2", format);
    }

    private void LayoutResult()
    {
        int width = _result.ClientSize.Width;
        // Below 300 px the card is not laid out.
        if (width < 300) return;
        const int pad = 26;
        int inner = width - pad * 2;
        // AutoScroll offsets child positions, so the layout starts from the scrolled origin.
        var origin = _result.AutoScrollPosition;

        // Only _empty and _amount add the scroll origin; every other control is chained from
        // _amount's bottom, which already includes the offset.
        _empty.Location = new Point(pad, 24) + (Size)origin;

        _amount.Location = new Point(pad - 4, 14) + (Size)origin;
        // Width stretches to the inner width while the label keeps its own height.
        _headline.Bounds = new Rectangle(pad, _amount.Bottom + 2, inner, _headline.Height);
        _sub.Bounds = new Rectangle(pad, _headline.Bottom + 4, inner, _sub.Height);

        int y = _sub.Bottom + 20;
        // Each block is sized to its measured content and stacked with a 12 px gap, so the content
        // below moves down as reason lines are added.
        foreach (var block in new[] { _eu, _uk })
        {
            block.Width = inner;
            block.Height = block.MeasureHeight(inner);
            block.Location = new Point(pad, y);
            y = block.Bottom + 12;
        }

        _rightsTitle.Location = new Point(pad, y + 10);
        _rights.Width = inner;
        // Width is set first so Theme.FitHeight works with the current inner width.
        Theme.FitHeight(_rights);
        _rights.Location = new Point(pad, _rightsTitle.Bottom + 8);
        _disclaimer.Width = inner;
        Theme.FitHeight(_disclaimer);
        _disclaimer.Location = new Point(pad, _rights.Bottom + 18);
    }

    /// <summary>A framed EU or UK result block, tinted by eligibility.</summary>
    private sealed class ResultBlock : Control
    {
        /// <summary>
        /// Setting these does not repaint; Fill calls Invalidate after changing them.
        /// </summary>
        public string Title { get; set; } = "";
        public string BadgeText { get; set; } = "";
        public Color BadgeColor { get; set; } = Theme.TextMuted;
        public List<string> Lines { get; set; } = [];

        public ResultBlock()
        {
            // Drawing is fully custom and double-buffered, and ResizeRedraw repaints the whole
            // control when its size changes.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                   | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Surface;
        }

        public bool Dimmed { get; set; }

        /// <summary>
        /// Leaves 32 px of left bullet area and 18 px of right margin, never below 50: a 400 px
        /// block gives 350.
        /// </summary>
        private int TextWidth(int width) => Math.Max(50, width - 32 - 18);

        /// <summary>
        /// Must agree with OnPaint: a 52 px header, then each wrapped line plus 6 px, minus the
        /// last gap plus 16 px padding. Two 20 px lines give 52 + 26 + 26 - 6 + 16 = 114.
        /// </summary>
        public int MeasureHeight(int width)
        {
            const int pad = 16;
            int h = 52;
            foreach (string line in Lines)
                h += TextRenderer.MeasureText(line, Theme.Body, new Size(TextWidth(width), 0),
                        TextFormatFlags.WordBreak).Height + 6;
            return h + pad - 6;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            const int pad = 16;
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(BackColor);

            // The half-pixel inset keeps the 1 px rounded border inside the control and sharp.
            using (var path = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 10))
            using (var fill = new SolidBrush(Theme.SurfaceHigh))
            using (var border = new Pen(Theme.Border))
            { g.FillPath(fill, path); g.DrawPath(border, path); }

            var badge = Theme.PillSize(BadgeText, Theme.BodyBold, 26);
            // The badge is pinned to the top-right corner, 16 px in from the edge.
            var badgeRect = new Rectangle(Width - pad - badge.Width, pad, badge.Width, badge.Height);
            Theme.DrawPill(g, BadgeText, Theme.BodyBold, badgeRect, BadgeColor);

            // The title is clipped to the space left of the badge and ends in an ellipsis if too
            // long.
            TextRenderer.DrawText(g, Title, Theme.Section,
                new Rectangle(pad, pad, badgeRect.Left - pad - 10, 26),
                Dimmed ? Theme.TextMuted : Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

            // Line drawing starts at 52 px, the same header height MeasureHeight assumes.
            int ly = 52;
            int tw = TextWidth(Width);
            foreach (string line in Lines)
            {
                int h = TextRenderer.MeasureText(line, Theme.Body, new Size(tw, 0),
                        TextFormatFlags.WordBreak).Height;
                using (var dot = new SolidBrush(Dimmed ? Theme.TextMuted : Theme.AccentLight))
                    g.FillEllipse(dot, 18, ly + 6, 6, 6);
                // Each line wraps at the same width MeasureHeight used, starting right of its
                // bullet dot; dimmed blocks use muted colours for both.
                TextRenderer.DrawText(g, line, Theme.Body,
                    new Rectangle(34, ly, tw, h),
                    Dimmed ? Theme.TextMuted : Theme.TextSoft,
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                ly += h + 6;
            }
        }
    }
}
