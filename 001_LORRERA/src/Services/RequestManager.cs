/*
 * Defines request vocabulary: connection quality, the ways a request may be sent or cached, and
 * the outcome states. RequestResult pairs an outcome state with a typed result and the cached
 * request text.
 */
using LORRERA.API.ResponseTypes;

namespace LORRERA.Services {
    public enum ConnectionQualityType { Normal, Degraded, Offline }

    public enum RequestConfig {
        OnlyOnline,
        NeedsWiFi,
        CacheIfMobileOrOffline,
        CacheIfOffline,
        ThruSyncManager
    }

    public enum RequestResultState {
        Completed, Cached, ConnectionError, BetterConnectionRequired, ServerError, InternalAppError
    }

    public struct RequestResult<T> {
        public RequestResultState State;
        public T Result;
        public string CachedRequest;
    }
}
