/*
 * Checks the compensation calculator's EU261 and UK261 rules through small request builders.
 * Request looks up both airports by code and defaults to an EU carrier; Eu and Uk each run one
 * regime, while the one-argument Calculate returns a result per regime and Best picks among them.
 * Each test sets the delay, cancellation or denied-boarding fields on a request and compares
 * eligibility, band, amount and reasons with what the rules give.
 */
namespace FlightKit.Tests;

public class CompensationTests
{
    /// <summary>
    /// The EU carrier default means a flight arriving in the EU is still covered by EU261 unless a
    /// test passes another region.
    /// </summary>
    private static CompensationRequest Request(string from, string to, CarrierRegion carrier = CarrierRegion.EuropeanUnion) =>
        new() { From = Airports.Get(from), To = Airports.Get(to), Carrier = carrier };

    private static CompensationResult Eu(CompensationRequest r) => CompensationCalculator.Calculate(r, CompensationRegime.EU261);
    private static CompensationResult Uk(CompensationRequest r) => CompensationCalculator.Calculate(r, CompensationRegime.UK261);

    [Fact]
    public void DelayFromParisToNewYork()
    {
        var request = Request("CDG", "JFK");
        request.ArrivalDelay = TimeSpan.FromHours(5);
        // The one-argument overload returns EU261 first and UK261 second, the order that
        // results[1] below relies on.
        var results = CompensationCalculator.Calculate(request);
        Assert.Equal(new[] { CompensationRegime.EU261, CompensationRegime.UK261 }, results.Select(r => r.Regime).ToArray());
        // Best can return null when no regime pays (see the JFK to LAX case below), hence the
        // null-forgiving operator.
        var best = CompensationCalculator.Best(results)!;
        Assert.Equal((true, 600m, "EUR", 3), (best.Eligible, best.Amount, best.Currency, best.Band));
        Assert.Equal(new[] { CompensationReason.DepartsFromCoveredAirport, CompensationReason.DelayThreeHoursOrMore }, best.Reasons);
        // Paris is not covered by UK261, and the EU carrier does not arrive in the UK.
        Assert.False(results[1].Applies);
        Assert.Equal(new[] { CompensationReason.NotCovered }, results[1].Reasons);
    }

    [Fact]
    public void CoverageFollowsDepartureOrCarrier()
    {
        // Arriving in the EU counts only with an EU carrier.
        Assert.True(Eu(Request("JFK", "CDG")).Applies);
        Assert.False(Eu(Request("JFK", "CDG", CarrierRegion.Other)).Applies);
        Assert.False(Eu(Request("JFK", "CDG", CarrierRegion.UnitedKingdom)).Applies);
        // UK261 accepts a UK or an EU carrier on arrival in the UK.
        Assert.Equal(CompensationReason.ArrivesWithCoveredCarrier, Uk(Request("JFK", "LHR")).Reasons[0]);
        Assert.Equal("GBP", Uk(Request("LHR", "JFK", CarrierRegion.Other)).Currency);
        // New York to Los Angeles on an EU carrier touches neither regime, so Best gives null
        // rather than a zero result.
        Assert.Null(CompensationCalculator.Best(CompensationCalculator.Calculate(Request("JFK", "LAX"))));
        // A request with no airports set is rejected with ArgumentException instead of returning a
        // result.
        Assert.Throws<ArgumentException>(() => CompensationCalculator.Calculate(new CompensationRequest()));
    }

    [Fact]
    public void DelayBandsAndHalving()
    {
        CompensationResult Delay(string from, string to, double hours)
        {
            var r = Request(from, to);
            r.ArrivalDelay = TimeSpan.FromHours(hours);
            return Eu(r);
        }
        // Exactly 3 hours reaches band 1 at 250; 2.9 hours falls short and is not eligible.
        Assert.Equal((1, 250m), (Delay("CDG", "LHR", 3).Band, Delay("CDG", "LHR", 3).Amount));
        Assert.False(Delay("CDG", "LHR", 2.9).Eligible);
        Assert.Contains(CompensationReason.DelayUnderThreeHours, Delay("CDG", "LHR", 2.9).Reasons);
        // Paris to the Canaries is over 1500 km but stays in band 2 anyway; Paris to Reunion is
        // intra-EU long haul, capped at band 2.
        var capped = Delay("CDG", "RUN", 5);
        Assert.Equal((2, 400m), (capped.Band, capped.Amount));
        Assert.Contains(CompensationReason.IntraRegionCapped, capped.Reasons);
        // At 3.5 hours on band 3, Amount 300 is half of BandAmount 600; at 4 hours halving no
        // longer applies.
        var halved = Delay("CDG", "JFK", 3.5);
        Assert.Equal((true, 300m, 600m), (halved.MayBeHalved, halved.Amount, halved.BandAmount));
        Assert.False(Delay("CDG", "JFK", 4).MayBeHalved);
        // Half of UK261's band 3 amount is 260, so that band is 520; EU261 band 0 also gives 600.
        Assert.Equal(260m, CompensationCalculator.BandAmount(CompensationRegime.UK261, 3) / 2);
        Assert.Equal(600m, CompensationCalculator.BandAmount(CompensationRegime.EU261, 0));
    }

    [Fact]
    public void CancellationNoticeRules()
    {
        // Builds a cancelled Paris to New York flight with the given notice days and reroute times
        // in hours.
        CompensationResult Cancel(int notice, bool rerouted = false, double earlier = 0, double later = 0)
        {
            var r = Request("CDG", "JFK");
            r.Disruption = DisruptionType.Cancellation;
            r.NoticeDays = notice;
            r.Rerouted = rerouted;
            r.RerouteDepartedEarlier = TimeSpan.FromHours(earlier);
            r.RerouteArrivedLater = TimeSpan.FromHours(later);
            return Eu(r);
        }
        Assert.Contains(CompensationReason.CancellationNotice14Days, Cancel(14).Reasons);
        // With 7 days' notice, a reroute arriving 3.9 hours later gives the rerouted reason; 4.5
        // hours later makes it eligible.
        Assert.Contains(CompensationReason.CancellationNotice7To13DaysRerouted, Cancel(7, true, 2, 3.9).Reasons);
        Assert.True(Cancel(7, true, 2, 4.5).Eligible);
        // Under 7 days' notice, leaving 1.5 hours earlier is enough for eligibility even though
        // arrival is only 1 hour later.
        Assert.Contains(CompensationReason.CancellationNoticeUnder7DaysRerouted, Cancel(3, true, 1, 1.9).Reasons);
        Assert.True(Cancel(3, true, 1.5, 1).Eligible);
        // Rerouted under 7 days' notice, arriving 3 hours late on a band 3 flight: may be halved.
        var halved = Cancel(3, true, 0, 3);
        Assert.Equal((true, 300m), (halved.MayBeHalved, halved.Amount));
        Assert.Contains(CompensationReason.ReroutingMayBeHalved, halved.Reasons);
        // No notice and no reroute gives the full band 3 amount.
        Assert.Equal(600m, Cancel(0).Amount);
    }

    [Fact]
    public void DeniedBoardingAndExtraordinaryCircumstances()
    {
        var r = Request("CDG", "LHR");
        r.Disruption = DisruptionType.DeniedBoarding;
        // No delay is set: denied boarding alone pays the band 1 amount for Paris to London.
        Assert.Equal(250m, Eu(r).Amount);
        // Extraordinary circumstances do not excuse an involuntary denied boarding.
        r.ExtraordinaryCircumstances = true;
        Assert.Equal(250m, Eu(r).Amount);
        // Giving up the seat voluntarily removes eligibility, unlike extraordinary circumstances.
        r.Volunteered = true;
        Assert.False(Eu(r).Eligible);
        Assert.Contains(CompensationReason.VolunteeredSeat, Eu(r).Reasons);

        var storm = Request("CDG", "JFK");
        storm.ArrivalDelay = TimeSpan.FromHours(6);
        storm.ExtraordinaryCircumstances = true;
        var result = Eu(storm);
        // The regime still applies, but extraordinary circumstances make the delay unpaid.
        Assert.Equal((true, false, 0m), (result.Applies, result.Eligible, result.Amount));
        Assert.Equal(CompensationReason.ExtraordinaryCircumstances, result.Reasons.Last());
    }
}
