// Stand-in for Plugin.Geolocator's GeolocatorUtils (not served here): the real great-circle
// (haversine) distance between two positions.
using System;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator
{
    public static class GeolocatorUtils
    {
        public enum DistanceUnits { Kilometers, Miles }

        public static double CalculateDistance(Position position, Position position2, DistanceUnits units = DistanceUnits.Kilometers)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));
            if (position2 == null) throw new ArgumentNullException(nameof(position2));
            double Rad(double deg) => deg * Math.PI / 180;
            var dLat = Rad(position2.Latitude - position.Latitude);
            var dLng = Rad(position2.Longitude - position.Longitude);
            var a = Math.Pow(Math.Sin(dLat / 2), 2) +
                    Math.Cos(Rad(position.Latitude)) * Math.Cos(Rad(position2.Latitude)) * Math.Pow(Math.Sin(dLng / 2), 2);
            var km = 6371.0 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return units == DistanceUnits.Miles ? km / 1.609344 : km;
        }
    }
}
