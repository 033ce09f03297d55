/*
 * Wraps any value as an observable that emits it once and then completes.
 */
using System;
using System.Reactive.Linq;

namespace LORRERA.Services
{
    public static class ReactiveAdditions
    {
        public static IObservable<T> OnceObservable<T>(this T item)
        {
            return Observable.Return(item);
        }
    }
}
