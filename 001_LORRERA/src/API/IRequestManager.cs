/*
 * Sends observable requests; Post may save failures, require Wi-Fi, and defaults to a seven-day
 * timeout.
 */
using System;
using static LORRERA.Services.JSONServices;

namespace LORRERA.API {
    public interface IRequestManager {
        IObservable<T> Post<T>(IObservable<Request> request, bool saveOnFailure = false, bool requiresWiFiConnection = false, int timeoutInDays = 7);
        IObservable<T> Get<T>(IObservable<Request> request);
    }
}
