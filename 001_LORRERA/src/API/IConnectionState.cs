/*
 * Exposes connection changes as an observable stream of ConnectionState values.
 */
using System;
using LORRERA.Services;

namespace LORRERA.API {
    public interface IConnectionState {
        IObservable<ConnectionState> ConnectionStatus { get; }
    }
}
