// Stand-in for ReactiveUI.XamForms' activation support (not served here): tells ReactiveUI's WhenActivated when
// a Xamarin.Forms page or view is active. A Page is active from Appearing to Disappearing; a View while it has a
// parent, following the Appearing/Disappearing of the page it is in when it gets that parent.
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using Splat;
using Xamarin.Forms;

namespace ReactiveUI.XamForms
{
    internal sealed class XamFormsActivationFetcher : IActivationForViewFetcher
    {
        static int _registered;

        /// <summary>Adds the fetcher to Splat's locator once (called from the reactive types' static constructors).</summary>
        internal static void Register()
        {
            if (Interlocked.Exchange(ref _registered, 1) == 0)
                Locator.CurrentMutable.RegisterConstant(new XamFormsActivationFetcher(), typeof(IActivationForViewFetcher));
        }

        public int GetAffinityForView(Type view) =>
            typeof(Page).IsAssignableFrom(view) || typeof(View).IsAssignableFrom(view) ? 15 : 0;

        public IObservable<bool> GetActivationForView(IActivatableView view) =>
            view is Page page ? ForPage(page)
            : view is View element ? ForView(element)
            : Observable.Return(false);

        static IObservable<bool> ForPage(Page page) =>
            Observable.Merge(
                    Observable.FromEventPattern<EventHandler, EventArgs>(h => page.Appearing += h, h => page.Appearing -= h).Select(_ => true),
                    Observable.FromEventPattern<EventHandler, EventArgs>(h => page.Disappearing += h, h => page.Disappearing -= h).Select(_ => false))
                .DistinctUntilChanged();

        static IObservable<bool> ForView(View view) =>
            Observable.Create<bool>(observer =>
            {
                Page page = null;
                void Appearing(object s, EventArgs e) => observer.OnNext(true);
                void Disappearing(object s, EventArgs e) => observer.OnNext(false);
                void Unhook()
                {
                    if (page == null) return;
                    page.Appearing -= Appearing;
                    page.Disappearing -= Disappearing;
                    page = null;
                }
                void Attach()
                {
                    Unhook();
                    for (var parent = view.Parent; parent != null && page == null; parent = parent.Parent)
                        page = parent as Page;
                    if (page != null)
                    {
                        page.Appearing += Appearing;
                        page.Disappearing += Disappearing;
                    }
                    observer.OnNext(view.Parent != null);
                }
                void ParentChanged(object s, PropertyChangedEventArgs e)
                {
                    if (e.PropertyName == nameof(Element.Parent)) Attach();
                }
                view.PropertyChanged += ParentChanged;
                Attach();
                return Disposable.Create(() =>
                {
                    view.PropertyChanged -= ParentChanged;
                    Unhook();
                });
            }).DistinctUntilChanged();
    }
}
