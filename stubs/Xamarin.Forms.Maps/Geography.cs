// Stand-in for Xamarin.Forms.Maps' Position, Distance and MapSpan (not served here): plain values for the
// regions MapReview and RoutingModal move their maps to.
using System;

namespace Xamarin.Forms.Maps
{
    public struct Position : IEquatable<Position>
    {
        /// <summary>
        /// Latitude and longitude are stored as given, where the real Position clamps latitude to
        /// -90..90 and longitude to -180..180.
        /// </summary>
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }

        public bool Equals(Position other) => Latitude == other.Latitude && Longitude == other.Longitude;
        public override bool Equals(object obj) => obj is Position other && Equals(other);
        public override int GetHashCode() => (Latitude, Longitude).GetHashCode();
        public static bool operator ==(Position left, Position right) => left.Equals(right);
        public static bool operator !=(Position left, Position right) => !left.Equals(right);
    }

    public struct Distance
    {
        Distance(double meters) => Meters = meters;

        public double Meters { get; }
        public double Kilometers => Meters / 1000;

        public static Distance FromMeters(double meters) => new Distance(meters);
        public static Distance FromKilometers(double kilometers) => new Distance(kilometers * 1000);
    }

    public class MapSpan
    {
        const double KilometersPerDegree = 40075.017 / 360; // along a meridian or the equator

        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = latitudeDegrees;
            LongitudeDegrees = longitudeDegrees;
        }

        public Position Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }

        /// <summary>The span whose height and width are the circle's diameter.</summary>
        public static MapSpan FromCenterAndRadius(Position center, Distance radius)
        {
            double latitudeDegrees = 2 * radius.Kilometers / KilometersPerDegree;
            double cos = Math.Max(Math.Cos(center.Latitude * Math.PI / 180), 1e-6);
            return new MapSpan(center, latitudeDegrees, Math.Min(360, latitudeDegrees / cos));
        }
    }
}
