/*
 * Logs analytics events with no parameter, one named parameter or a dictionary of them, and tags
 * the user by id and by named properties.
 */
using System.Collections.Generic;

namespace LORRERA.FirebaseAnalytics {
    public interface IFirebaseAnalyticsService {
        void LogEvent(string eventId);

        void LogEvent(string eventId, string paramName, string value);

        void LogEvent(string eventId, IDictionary<string, string> parameters);

        void SetUserId(string userId);

        void SetUserProperty(string property, string value);
    }
}
