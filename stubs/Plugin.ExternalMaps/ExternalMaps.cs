// Stand-in for Plugin.ExternalMaps (the phone's maps app; not served here): NavigateTo prints
// "[maps] navigate to <name>, <address>" instead of opening a maps app, and answers true.
using System;
using System.Linq;
using System.Threading.Tasks;
using Plugin.ExternalMaps.Abstractions;

namespace Plugin.ExternalMaps.Abstractions
{
    public enum NavigationType { Default }

    public interface IExternalMaps
    {
        Task<bool> NavigateTo(string name, string street, string city, string state, string zip, string country, string countryCode, NavigationType navigationType = NavigationType.Default);
    }
}

namespace Plugin.ExternalMaps
{
    public static class CrossExternalMaps
    {
        public static IExternalMaps Current { get; } = new PrintedMaps();

        sealed class PrintedMaps : IExternalMaps
        {
            public Task<bool> NavigateTo(string name, string street, string city, string state, string zip, string country, string countryCode, NavigationType navigationType = NavigationType.Default)
            {
                var address = string.Join(", ", new[] { street, city, state, zip, country }.Where(s => !string.IsNullOrWhiteSpace(s)));
                Console.WriteLine($"[maps] navigate to {name}, {address}");
                return Task.FromResult(true);
            }
        }
    }
}
