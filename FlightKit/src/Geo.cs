using System;
using System.Globalization;

namespace FlightKit
{
    /// <summary>A latitude/longitude pair in decimal degrees.</summary>
    public readonly struct GeoPoint : IEquatable<GeoPoint>
    {
        public GeoPoint(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }

        public bool Equals(GeoPoint other) => Latitude.Equals(other.Latitude) && Longitude.Equals(other.Longitude);

        public override bool Equals(object obj) => obj is GeoPoint p && Equals(p);

        /// <summary>
        /// Multiplying by a prime before the XOR keeps swapped coordinates such as (1, 2) and (2,
        /// 1) from usually colliding.
        /// </summary>
        public override int GetHashCode() => Latitude.GetHashCode() * 397 ^ Longitude.GetHashCode();

        public override string ToString() =>
            Latitude.ToString("0.0000", CultureInfo.InvariantCulture) + ", " +
            Longitude.ToString("0.0000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Spherical great-circle geometry. The Earth is modelled as perfectly round (radius
    /// 6371 km).
    /// </summary>
    public static class Geo
    {
        /// <summary>Mean Earth radius in kilometres.</summary>
        public const double EarthRadiusKm = 6371.0;

        /// <summary>
        /// The international statute mile, exact by definition.
        /// </summary>
        public const double KmPerMile = 1.609344;

        /// <summary>
        /// The nautical mile, exact by definition.
        /// </summary>
        public const double KmPerNauticalMile = 1.852;

        private static double Rad(double deg) => deg * Math.PI / 180.0;

        private static double Deg(double rad) => rad * 180.0 / Math.PI;

        /// <summary>Great-circle distance between two coordinates, via haversine.</summary>
        public static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = Rad(lat2 - lat1);
            double dLon = Rad(lon2 - lon1);
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                     + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Clamp: floating-point error can push h fractionally above 1 on near-antipodal points.
            return 2 * EarthRadiusKm * Math.Atan2(Math.Sqrt(h), Math.Sqrt(Math.Max(0, 1 - h)));
        }

        /// <summary>Initial bearing in degrees, clockwise from true north, normalised to 0–360.</summary>
        public static double InitialBearing(double lat1, double lon1, double lat2, double lon2)
        {
            double phi1 = Rad(lat1), phi2 = Rad(lat2);
            double dLon = Rad(lon2 - lon1);
            double y = Math.Sin(dLon) * Math.Cos(phi2);
            double x = Math.Cos(phi1) * Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(dLon);
            // Atan2 gives -180 to 180. Adding 360 and taking the remainder maps that into 0 to
            // under 360, so -90 becomes 270.
            return (Deg(Math.Atan2(y, x)) + 360) % 360;
        }

        /// <summary>
        /// A latitude/longitude along the great circle at the given fraction of the way from
        /// point 1 to point 2, interpolated on the unit sphere.
        /// </summary>
        public static GeoPoint Intermediate(double lat1, double lon1, double lat2, double lon2, double fraction)
        {
            double phi1 = Rad(lat1), lam1 = Rad(lon1);
            double phi2 = Rad(lat2), lam2 = Rad(lon2);

            // Angular separation in radians, taken from the haversine distance.
            double angular = DistanceKm(lat1, lon1, lat2, lon2) / EarthRadiusKm;
            // Coincident points would make sin(angular) zero and divide by it, so the start point
            // is returned as is.
            if (angular < 1e-12) return new GeoPoint(lat1, lon1);

            // Spherical interpolation weights: fraction 0 gives a = 1, b = 0, which is point 1,
            // and fraction 1 gives point 2.
            double a = Math.Sin((1 - fraction) * angular) / Math.Sin(angular);
            double b = Math.Sin(fraction * angular) / Math.Sin(angular);

            double x = a * Math.Cos(phi1) * Math.Cos(lam1) + b * Math.Cos(phi2) * Math.Cos(lam2);
            double y = a * Math.Cos(phi1) * Math.Sin(lam1) + b * Math.Cos(phi2) * Math.Sin(lam2);
            double z = a * Math.Sin(phi1) + b * Math.Sin(phi2);

            // Converts the interpolated 3-D vector back to latitude and longitude.
            double phi = Math.Atan2(z, Math.Sqrt(x * x + y * y));
            double lam = Math.Atan2(y, x);
            return new GeoPoint(Deg(phi), NormalizeLongitude(Deg(lam)));
        }

        /// <summary>Wraps a longitude into the range -180 to 180.</summary>
        public static double NormalizeLongitude(double lon) =>
            ((lon + 540) % 360) - 180 == -180 ? 180 : ((lon + 540) % 360) - 180;

        /// <summary>The 16-point compass point nearest a bearing.</summary>
        public static string CompassPoint(double bearing)
        {
            string[] points =
            {
                "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE",
                "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW"
            };
            // Normalises negative or oversized bearings first, so -10 is treated as 350. Then 350
            // / 22.5 = 15.56 rounds to 16, and the final % 16 wraps that to 0, giving N. Exact
            // half-way bearings round to the even index, so 11.25 gives N and 33.75 gives NE.
            int index = (int)Math.Round(((bearing % 360) + 360) % 360 / 22.5) % 16;
            return points[index];
        }
    }
}
