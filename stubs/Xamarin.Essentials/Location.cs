// Stand-in for Xamarin.Essentials' location types, Geocoding and Map (the phone's geocoder and
// maps app): distances are real great-circle ones; a reverse geocode answers one placemark built
// from LORRERA_PLACEMARK ("Thoroughfare=...;SubLocality=...;Locality=...;SubAdminArea=...;
// PostalCode=...;CountryName=...", any of them, empty when absent); opening the map prints it.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum DistanceUnits { Kilometers, Miles }

    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public class Location
    {
        public Location(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        /// <summary>Haversine distance on a sphere of radius 6371 km.</summary>
        public static double CalculateDistance(Location locationStart, Location locationEnd, DistanceUnits units)
        {
            if (locationStart == null) throw new ArgumentNullException(nameof(locationStart));
            if (locationEnd == null) throw new ArgumentNullException(nameof(locationEnd));
            double Rad(double deg) => deg * Math.PI / 180;
            var dLat = Rad(locationEnd.Latitude - locationStart.Latitude);
            var dLng = Rad(locationEnd.Longitude - locationStart.Longitude);
            var a = Math.Pow(Math.Sin(dLat / 2), 2) +
                    Math.Cos(Rad(locationStart.Latitude)) * Math.Cos(Rad(locationEnd.Latitude)) * Math.Pow(Math.Sin(dLng / 2), 2);
            var km = 6371.0 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return units == DistanceUnits.Miles ? km / 1.609344 : km;
        }
    }

    /// <summary>
    /// The real Placemark also has a Location, a country code, an admin area, a feature name and a
    /// sub-thoroughfare; this one has only these six strings.
    /// </summary>
    public class Placemark
    {
        public string Thoroughfare { get; set; }
        public string SubLocality { get; set; }
        public string Locality { get; set; }
        public string SubAdminArea { get; set; }
        public string PostalCode { get; set; }
        public string CountryName { get; set; }
    }

    public static class Geocoding
    {
        public static Task<IEnumerable<Placemark>> GetPlacemarksAsync(Location location) =>
            GetPlacemarksAsync(location.Latitude, location.Longitude);

        /// <summary>
        /// Both coordinates are ignored: where the platform geocoder looks up the given point, this
        /// stub answers the same single placemark for every location.
        /// </summary>
        public static Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (Environment.GetEnvironmentVariable("LORRERA_PLACEMARK") ?? "").Split(';'))
            {
                var eq = part.IndexOf('=');
                if (eq > 0) fields[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
            }
            string F(string name) => fields.TryGetValue(name, out var v) ? v : "";
            IEnumerable<Placemark> result = new[]
            {
                new Placemark
                {
                    Thoroughfare = F("Thoroughfare"), SubLocality = F("SubLocality"), Locality = F("Locality"),
                    SubAdminArea = F("SubAdminArea"), PostalCode = F("PostalCode"), CountryName = F("CountryName"),
                },
            };
            return Task.FromResult(result);
        }
    }

    public static class Map
    {
        public static Task OpenAsync(Placemark placemark)
        {
            Console.WriteLine($"[map] open {placemark?.Thoroughfare}, {placemark?.Locality}, {placemark?.CountryName}");
            return Task.CompletedTask;
        }
    }
}
