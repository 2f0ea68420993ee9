using System;
using System.Collections.Generic;
using System.Globalization;

namespace FlightKit
{
    /// <summary>A route between two airports: distance, direction and elapsed time.</summary>
    public sealed class Route
    {
        /// <summary>
        /// No null checks happen here; the factory methods supply the airports.
        /// </summary>
        private Route(Airport from, Airport to)
        {
            From = from;
            To = to;

            DistanceKm = Geo.DistanceKm(from.Latitude, from.Longitude, to.Latitude, to.Longitude);
            InitialBearing = Geo.InitialBearing(from.Latitude, from.Longitude, to.Latitude, to.Longitude);
            // The reverse bearing at the destination is not the initial bearing plus 180 on a
            // globe — measured there, it is the back azimuth.
            double back = Geo.InitialBearing(to.Latitude, to.Longitude, from.Latitude, from.Longitude);
            // For example, a back azimuth of 300 at the destination gives a final bearing of 120.
            FinalBearing = (back + 180) % 360;
        }

        /// <summary>Builds a route from two airports. Throws for a null airport.</summary>
        public static Route Between(Airport from, Airport to)
        {
            if (from == null) throw new ArgumentNullException(nameof(from));
            if (to == null) throw new ArgumentNullException(nameof(to));
            return new Route(from, to);
        }

        /// <summary>Builds a route from two IATA codes, resolved through the bundled airport data.</summary>
        public static Route Between(string fromCode, string toCode) =>
            new Route(Airports.Get(fromCode), Airports.Get(toCode));

        public Airport From { get; }

        public Airport To { get; }

        /// <summary>Great-circle distance in kilometres.</summary>
        public double DistanceKm { get; }

        /// <summary>Great-circle distance in statute miles.</summary>
        public double DistanceMiles => DistanceKm / Geo.KmPerMile;

        /// <summary>Great-circle distance in nautical miles — what airlines quote and file in.</summary>
        public double DistanceNauticalMiles => DistanceKm / Geo.KmPerNauticalMile;

        /// <summary>Departure bearing, degrees clockwise from true north.</summary>
        public double InitialBearing { get; }

        /// <summary>Bearing on arrival, degrees clockwise from true north.</summary>
        public double FinalBearing { get; }

        /// <summary>The midpoint of the route along the great circle.</summary>
        public GeoPoint Midpoint => Geo.Intermediate(From.Latitude, From.Longitude, To.Latitude, To.Longitude, 0.5);

        /// <summary>
        /// Points along the great circle, including both endpoints, for drawing the route.
        /// </summary>
        public IReadOnlyList<GeoPoint> Path(int segments = 64)
        {
            // Zero or negative counts become 1, which still yields both endpoints. The default of
            // 64 gives 65 points.
            segments = Math.Max(1, segments);
            var points = new List<GeoPoint>(segments + 1);
            for (int i = 0; i <= segments; i++)
            {
                // The double cast matters: integer division would give 0 for every point but the
                // last.
                points.Add(Geo.Intermediate(
                    From.Latitude, From.Longitude, To.Latitude, To.Longitude, (double)i / segments));
            }
            return points;
        }

        /// <summary>
        /// Estimated airborne time for a typical mainline jet, or <see cref="TimeSpan.Zero"/>
        /// for a zero distance. See <see cref="FlightTime"/>.
        /// </summary>
        public TimeSpan EstimatedFlightTime => FlightTime.Estimate(DistanceKm);

        /// <summary>The difference between the destination (east positive) and departure clocks at a moment.</summary>
        public TimeSpan TimeDifference(DateTimeOffset instant) => To.UtcOffset(instant) - From.UtcOffset(instant);

        /// <summary>
        /// Builds a schedule from a local departure time and an elapsed duration.
        /// </summary>
        /// <param name="departureLocal">
        /// The departure time in the departure airport's local clock. If
        /// <see cref="Airport.TimeZoneId"/> or the system time-zone database is unavailable the
        /// value is treated as UTC; the returned offsets say which case applied.
        /// </param>
        /// <param name="duration">Elapsed flight time; defaults to <see cref="EstimatedFlightTime"/>.</param>
        public FlightTimes Schedule(DateTime departureLocal, TimeSpan? duration = null)
        {
            // Elapsed time comes from the estimate unless the caller supplies a duration.
            TimeSpan elapsed = duration ?? EstimatedFlightTime;
            TimeZoneInfo zone = From.TimeZone;
            // Clearing the Kind makes the value read as wall-clock time in the zone. A Utc or
            // Local kind could make the DateTimeOffset constructor throw on an offset mismatch.
            var unspecified = DateTime.SpecifyKind(departureLocal, DateTimeKind.Unspecified);
            // With no zone the offset is zero, so the time is taken as UTC. In a repeated or
            // skipped hour at a clock change, GetUtcOffset returns the standard offset.
            TimeSpan offset = zone?.GetUtcOffset(unspecified) ?? TimeSpan.Zero;
            var departure = new DateTimeOffset(unspecified, offset);
            // The duration is added to the absolute instant, so clock changes at either end do not
            // distort the elapsed time.
            DateTimeOffset arrival = To.ToLocalTime(departure + elapsed);
            return new FlightTimes(departure, arrival, elapsed);
        }

        /// <summary>
        /// Invariant "#,0" gives thousands commas whatever the current culture, for example "5,567
        /// km".
        /// </summary>
        public override string ToString() =>
            From.Code + " → " + To.Code + ", " + Math.Round(DistanceKm).ToString("#,0", CultureInfo.InvariantCulture) + " km";
    }

    /// <summary>A departure/arrival pair with the elapsed time.</summary>
    public sealed class FlightTimes
    {
        internal FlightTimes(DateTimeOffset departure, DateTimeOffset arrival, TimeSpan duration)
        {
            Departure = departure;
            Arrival = arrival;
            Duration = duration;
        }

        public DateTimeOffset Departure { get; }

        public DateTimeOffset Arrival { get; }

        /// <summary>Elapsed flying time.</summary>
        public TimeSpan Duration { get; }

        /// <summary>Calendar-day difference between arrival and departure (0 for same-day).</summary>
        public int DayChange => (Arrival.Date - Departure.Date).Days;
    }

    /// <summary>
    /// A crude elapsed-time estimate for when no schedule is published. Real flights vary
    /// with wind, routing and speed restrictions by far more than this model.
    /// </summary>
    public static class FlightTime
    {
        /// <summary>
        /// Cruise ground speed assumed for a modern mainline jet.
        /// </summary>
        public const double CruiseSpeedKmh = 830.0;

        /// <summary>
        /// Fixed overhead added to the cruise leg, ~15 min climb and ~15 min descent.
        /// </summary>
        public static readonly TimeSpan Overhead = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Estimated time aloft for a great-circle distance, with the airborne overhead added,
        /// rounded to five minutes.
        /// </summary>
        public static TimeSpan Estimate(double distanceKm)
        {
            // A zero or negative distance returns zero rather than the bare 30-minute overhead.
            if (distanceKm <= 0) return TimeSpan.Zero;
            double minutes = Overhead.TotalMinutes + (distanceKm / CruiseSpeedKmh) * 60.0;
            // For example, 1000 km gives 30 + 1000 / 830 × 60 ≈ 102.3 min. Dividing by 5 gives
            // 20.46, which rounds to 20, so the result is 100 min.
            return TimeSpan.FromMinutes(Math.Round(minutes / 5) * 5);
        }
    }
}
