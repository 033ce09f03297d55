namespace LORRERA.API
{
    using System;
    using System.Reactive.Concurrency;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using ReactiveUI;
    using Services;
    using static Services.JSONServices;
    using Akavache;
    using Splat;

    /// <summary>
    /// Sends requests through RequestHelpers. Depending on the connection state or a failure, it
    /// stores them in the local blob cache instead.
    /// </summary>
    public class RequestManager : ReactiveObject, IRequestManager
    {
        private readonly ObservableAsPropertyHelper<ConnectionState> _currentConnectionState;

        public RequestManager(IReadonlyDependencyResolver resolver = null)
        {
            Resolver = resolver ?? Locator.Current;
            Bag = new CompositeDisposable();

            // Starts as Offline until the connection stream emits, so a Post before the first
            // value treats the device as offline.
            this.Resolver.GetService<IConnectionState>()
                .ConnectionStatus
                .ToProperty(this, xs => xs.CurrentConnectionState, out _currentConnectionState, initialValue: ConnectionState.Offline);
        }

        private CompositeDisposable Bag { get; }

        private IReadonlyDependencyResolver Resolver { get; }

        public ConnectionState CurrentConnectionState => _currentConnectionState.Value;

        /// <summary>
        ///     Returns an observable (sequence) containing the successful response of the API request,
        ///     and attempts to store the request if it cannot be sent.
        /// </summary>
        /// <typeparam name="T">The return value of the API in the case of a success.</typeparam>
        /// <param name="request">
        ///     The request object that will be posted to the API and returned in the sequence if successful.
        /// </param>
        /// <param name="saveOnFailure">
        ///     If saveOnFailure is true and the request fails, the request will be saved and sent
        ///     the next time the device is connected.
        /// </param>
        /// <param name="requiresWiFiConnection">
        ///     If requiresWIFIConnection is true and the request currently has no internet connection,
        ///     the request will be saved and sent the next time the device connects.
        /// </param>
        /// <param name="timeoutInDays">
        ///     If saveOnFailure is true and the request couldn't be sent more than
        ///     timeoutInDays days ago, it will be discarded instead of retried.
        /// </param>
        /// <returns>
        ///     The observable (sequence) containing the successful response of the API request.
        /// </returns>
        public IObservable<T> Post<T>(IObservable<Request> request, bool saveOnFailure = false,
                                      bool requiresWiFiConnection = false, int timeoutInDays = 7)
        {
            // Only WiFi counts as online here; any other non-Offline state, such as mobile data,
            // matters only when Wi-Fi is required.
            var offline = CurrentConnectionState == ConnectionState.Offline;
            var online = CurrentConnectionState == ConnectionState.WiFi;
            // Returns null, not an empty observable, so callers must check for null before
            // subscribing.
            var failed = (offline || (!online && requiresWiFiConnection)) && !saveOnFailure;
            if (failed)
            {
                return null;
            }

            var observable = request.ToByteArray(); // parse json

            // if disconnected or connected but require wifi but not wifi
            if ((!online && requiresWiFiConnection) || offline)
            {
                return SaveRequest<T>(observable);
            }

            // Posts to the API address. On any error it saves the request when allowed, otherwise
            // it yields default(T).
            return observable
                .Post(BASE_ADDRESS.ToString())
                .Decode<T>()
                .Catch<T, Exception>(_ =>
                    saveOnFailure ? SaveRequest<T>(observable) : Observable.Return(default(T)));
        }

        /// <summary>
        /// Stores the bytes in the local blob cache with a seven-day expiry and emits default(T)
        /// for each request.
        /// </summary>
        private static IObservable<T> SaveRequest<T>(IObservable<byte[]> request)
        {
            return request.Select(bytes =>
                                  {
                                      var newRequest = new SavedRequest { Contents = bytes };
                                      return BlobCache.LocalMachine.InsertObject(Guid.NewGuid().ToString(), newRequest, TimeSpan.FromDays(7));
                                  })
                .Select(x => default(T));
        }

        /// <summary>
        ///     Not implemented. Returns an observable (sequence) containing the successful response of the API request.
        /// </summary>
        /// <typeparam name="T">The return value of the API in the case of a success.</typeparam>
        /// <param name="request">The request object that will be posted to the API and returned in the sequence if successful.</param>
        /// <returns>The observable (sequence) containing the successful response of the API request.</returns>
        public IObservable<T> Get<T>(IObservable<Request> request)
        {
            return null;
        }
    }
}
