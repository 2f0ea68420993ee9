/*
 * Screens a compensation request against the EU and UK flight-delay regulations and works out the
 * payable amount for each. The list overload checks the request, then runs the single-regime
 * overload once for EU261 and once for UK261. Each run goes through four stages in order: whether
 * the regime covers the flight, the distance band, whether extraordinary circumstances rule out
 * payment, and the rules for the disruption type. ReroutingHalves helps with halving for
 * cancellations and denied boarding. Best then picks which of the results to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FlightKit
{
    /// <summary>
    /// Estimates flight-delay compensation under EU 261 and the retained UK regulation.
    /// </summary>
    /// <remarks>
    /// This screens entitlement; it is not legal advice and should not be used to make
    /// payment decisions without checking the regulation as it applies on your date.
    /// </remarks>
    public static class CompensationCalculator
    {
        /// <summary>
        /// Country codes compared without regard to case. For EU261 these are both the covered
        /// region and the test for whether both endpoints lie inside it, which triggers the band
        /// cap.
        /// </summary>
        private static readonly HashSet<string> EuSet =
            new HashSet<string>(new[] {
                "AT","BE","BG","HR","CY","CZ","DK","EE","FI","FR","DE","GR","HU","IE","IT","LV","LT","LU",
                "MT","NL","PL","PT","RO","SK","SI","ES","SE","GP","GF","MQ","RE","YT","MF","IS","NO","CH"
            }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The UK regime's region is only "GB", so a UK flight is capped only when both airports
        /// report "GB".
        /// </summary>
        private static readonly HashSet<string> UkSet =
            new HashSet<string>(new[] { "GB" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>Countries (ISO 3166-1 alpha-2) covered by EU 261/2004.</summary>
        public static IReadOnlyCollection<string> Eu261Countries => EuSet;

        /// <summary>Countries covered by UK 261/2004 as retained (now UK-only).</summary>
        public static IReadOnlyCollection<string> Uk261Countries => UkSet;

        /// <summary>The statutory compensation amount for a band, in that regime's currency.</summary>
        public static decimal BandAmount(CompensationRegime regime, int band)
        {
            // Any band other than 1 or 2 gets the top amount, including 0 or a negative band.
            if (regime == CompensationRegime.UK261)
            {
                switch (band)
                {
                    case 1: return 220m;
                    case 2: return 350m;
                    default: return 520m;
                }
            }

            switch (band)
            {
                case 1: return 250m;
                case 2: return 400m;
                default: return 600m;
            }
        }

        /// <summary>
        /// Screens the disputed flight against EU and UK compensation and returns a result
        /// per regime, EU first.
        /// </summary>
        public static IReadOnlyList<CompensationResult> Calculate(CompensationRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (request.From == null || request.To == null)
                throw new ArgumentException("Both airports are required.", nameof(request));

            // EU comes first, and Best breaks ties by taking the first match, so EU wins when both
            // regimes qualify equally.
            return new[]
            {
                Calculate(request, CompensationRegime.EU261),
                Calculate(request, CompensationRegime.UK261)
            };
        }

        /// <summary>Screens the disputed flight under a single regulation.</summary>
        public static CompensationResult Calculate(CompensationRequest request, CompensationRegime regime)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (request.From == null || request.To == null)
                throw new ArgumentException("Both airports are required.", nameof(request));

            var result = new CompensationResult(regime);
            var reasons = new List<CompensationReason>();
            // The region and carrier region are chosen once here, and every later coverage check
            // depends on them.
            var region = regime == CompensationRegime.EU261 ? EuSet : UkSet;
            var regionCarrier = regime == CompensationRegime.EU261
                ? CarrierRegion.EuropeanUnion
                : CarrierRegion.UnitedKingdom;

            // --- Which regulation applies, and as what? ---
            bool departsCovered = region.Contains(request.From.CountryCode);
            bool arrivesCovered = region.Contains(request.To.CountryCode);
            // Under UK261 an EU carrier also counts as covered. Under EU261 only an EU carrier
            // does.
            bool coveredCarrier = request.Carrier == regionCarrier
                                  || (regime == CompensationRegime.UK261 && request.Carrier == CarrierRegion.EuropeanUnion);

            // Departing from the region is enough whatever the carrier. Arriving counts only with
            // a covered carrier. Otherwise the method returns with Applies false and leaves Band,
            // BandAmount and Amount unset.
            if (departsCovered)
            {
                reasons.Add(CompensationReason.DepartsFromCoveredAirport);
            }
            else if (arrivesCovered && coveredCarrier)
            {
                reasons.Add(CompensationReason.ArrivesWithCoveredCarrier);
            }
            else
            {
                reasons.Add(CompensationReason.NotCovered);
                result.Reasons = reasons;
                return result;
            }

            result.Applies = true;

            // --- Which distance band, after any intra-region cap? ---
            double km = Geo.DistanceKm(request.From.Latitude, request.From.Longitude,
                                       request.To.Latitude, request.To.Longitude);
            // The band limits are inclusive: 1500 km gives band 1, 1500.1 km gives band 2, 3500 km
            // gives band 2 and 3600 km gives band 3.
            int band = km <= 1500 ? 1 : km <= 3500 ? 2 : 3;
            // A 3600 km EU261 flight with both airports in the region drops to band 2, so it pays
            // 400 rather than 600.
            if (band == 3 && departsCovered && arrivesCovered)
            {
                band = 2; // long-haul capped within the region
                reasons.Add(CompensationReason.IntraRegionCapped);
            }
            result.Band = band;
            result.BandAmount = BandAmount(regime, band);

            // --- Did the experience qualify as a disruption? ---
            // Extraordinary circumstances excuse delays and cancellations, not denied boarding.
            if (request.ExtraordinaryCircumstances && request.Disruption != DisruptionType.DeniedBoarding)
            {
                // The method returns with Applies true and the band already set, but Eligible is
                // never set and Amount stays unset.
                reasons.Add(CompensationReason.ExtraordinaryCircumstances);
                result.Reasons = reasons;
                return result;
            }

            bool eligible = false;
            bool mayBeHalved = false;

            switch (request.Disruption)
            {
                case DisruptionType.Delay:
                    // The test is inclusive: an arrival delay of exactly 3:00 qualifies and 2:59
                    // does not.
                    if (request.ArrivalDelay >= TimeSpan.FromHours(3))
                    {
                        eligible = true;
                        reasons.Add(CompensationReason.DelayThreeHoursOrMore);
                        // Halving can happen only in band 3 with a delay from 3h up to but not
                        // including 4h. Under EU261 a 3h30 delay gives 600 / 2 = 300.
                        if (band == 3 && request.ArrivalDelay < TimeSpan.FromHours(4))
                        {
                            mayBeHalved = true;
                            reasons.Add(CompensationReason.LongHaulDelayMayBeHalved);
                        }
                    }
                    else
                    {
                        reasons.Add(CompensationReason.DelayUnderThreeHours);
                    }
                    break;

                case DisruptionType.Cancellation:
                    // The notice tiers are checked from longest to shortest. A cancellation with
                    // 14 or more days' notice pays nothing, whether or not the passenger was
                    // rerouted.
                    if (request.NoticeDays >= 14)
                    {
                        reasons.Add(CompensationReason.CancellationNotice14Days);
                    }
                    else if (request.NoticeDays >= 7 && request.Rerouted &&
                             request.RerouteDepartedEarlier <= TimeSpan.FromHours(2) &&
                             request.RerouteArrivedLater < TimeSpan.FromHours(4))
                    {
                        reasons.Add(CompensationReason.CancellationNotice7To13DaysRerouted);
                    }
                    else if (request.NoticeDays < 7 && request.Rerouted &&
                             request.RerouteDepartedEarlier <= TimeSpan.FromHours(1) &&
                             request.RerouteArrivedLater < TimeSpan.FromHours(2))
                    {
                        reasons.Add(CompensationReason.CancellationNoticeUnder7DaysRerouted);
                    }
                    else
                    {
                        eligible = true;
                        reasons.Add(CompensationReason.CancellationEligible);
                        // An eligible cancellation may still be halved, based on how late the
                        // reroute arrived.
                        mayBeHalved = ReroutingHalves(request, band, reasons);
                    }
                    break;

                case DisruptionType.DeniedBoarding:
                    // A passenger who gave up the seat voluntarily gets nothing. Extraordinary
                    // circumstances never reach this case, because the earlier check skips denied
                    // boarding.
                    if (request.Volunteered)
                    {
                        reasons.Add(CompensationReason.VolunteeredSeat);
                    }
                    else
                    {
                        eligible = true;
                        reasons.Add(CompensationReason.DeniedBoardingEligible);
                        mayBeHalved = ReroutingHalves(request, band, reasons);
                    }
                    break;
            }

            result.Eligible = eligible;
            // This flag is reported only when the passenger is eligible, so an ineligible result
            // never shows as halved.
            result.MayBeHalved = eligible && mayBeHalved;
            // UK261 band 2 halved gives 350 / 2 = 175. An ineligible result gives 0.
            result.Amount = eligible
                ? (mayBeHalved ? result.BandAmount / 2m : result.BandAmount)
                : 0m;
            result.Reasons = reasons;
            return result;
        }

        /// <summary>
        /// Returns whether the amount should be halved, and adds the matching reason when it is.
        /// </summary>
        private static bool ReroutingHalves(CompensationRequest r, int band, List<CompensationReason> reasons)
        {
            if (!r.Rerouted) return false;

            // The allowed lateness rises with the band: 2h, 3h, then 4h. The test is inclusive, so
            // a band 2 reroute arriving 3h later is halved and one arriving 3h01 later is not.
            int thresholdHours = band == 1 ? 2 : band == 2 ? 3 : 4;
            if (r.RerouteArrivedLater <= TimeSpan.FromHours(thresholdHours))
            {
                reasons.Add(CompensationReason.ReroutingMayBeHalved);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the result most worth showing: an applicable, eligible regime first, then
        /// an applicable regime that declined, otherwise <c>null</c>.
        /// </summary>
        public static CompensationResult Best(IReadOnlyList<CompensationResult> results)
        {
            // Returns the first eligible result, then the first applicable one, otherwise null
            // when no regime applies.
            return results.FirstOrDefault(r => r.Eligible)
                ?? results.FirstOrDefault(r => r.Applies);
        }
    }
}
