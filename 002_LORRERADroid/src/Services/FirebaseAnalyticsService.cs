// Stand-in for Firebase Analytics (an outside service): each event is printed, e.g.
// "[analytics] login" or "[analytics] chamados_status chamado=12, novo_status=A_CAMINHO".
using System;
using System.Collections.Generic;
using System.Linq;
using LORRERA.FirebaseAnalytics;

[assembly: Xamarin.Forms.Dependency(typeof(LORRERA.Droid.Services.FirebaseAnalyticsService))]

namespace LORRERA.Droid.Services
{
    /// <summary>
    /// Every overload writes one line to standard output and keeps nothing, so nothing is sent or
    /// queued.
    /// </summary>
    public class FirebaseAnalyticsService : IFirebaseAnalyticsService
    {
        /// <summary>
        /// Only the event id is printed, with nothing after it.
        /// </summary>
        public void LogEvent(string eventId) => Console.WriteLine($"[analytics] {eventId}");

        /// <summary>
        /// One parameter prints in the same name=value form as each dictionary entry below.
        /// </summary>
        public void LogEvent(string eventId, string paramName, string value) => Console.WriteLine($"[analytics] {eventId} {paramName}={value}");

        /// <summary>
        /// A null dictionary is treated as empty, which leaves just the id and a trailing space;
        /// pairs come out in the dictionary's own enumeration order.
        /// </summary>
        public void LogEvent(string eventId, IDictionary<string, string> parameters) =>
            Console.WriteLine($"[analytics] {eventId} {string.Join(", ", (parameters ?? new Dictionary<string, string>()).Select(p => $"{p.Key}={p.Value}"))}");

        /// <summary>
        /// The user id is printed but not stored, so later events carry no user.
        /// </summary>
        public void SetUserId(string userId) => Console.WriteLine($"[analytics] user {userId}");

        public void SetUserProperty(string property, string value) => Console.WriteLine($"[analytics] user property {property}={value}");
    }
}
