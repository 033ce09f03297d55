// Stand-in for the Xamvvm package's extension methods (not served here): getting pages from the factory,
// pushing, popping, removing pages and setting the app's root, called from page models (LORRERAPageModel.cs,
// CheckLoginPageModel.cs, LoginPage.xaml.cs, ...), from App.xaml.cs and from CustomTabBarPage.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamvvm
{
    /// <summary>Receiver: the Application (App.xaml.cs).</summary>
    public static class ApplicationExtensions
    {
        /// <summary>The cached page for <typeparamref name="TPageModel"/> (made on first use), rebound to
        /// <paramref name="setPageModel"/> when given; <paramref name="executeOnPageModel"/> runs on its model.</summary>
        public static IBasePage<TPageModel> GetPageFromCache<TPageModel>(this Application app, TPageModel setPageModel = null,
            Action<TPageModel> executeOnPageModel = null) where TPageModel : class, IBasePageModel
        {
            var page = XamvvmFormsRxUIFactory.AsBasePage<TPageModel>(XamvvmCore.Factory.CachedPage(typeof(TPageModel), setPageModel));
            executeOnPageModel?.Invoke(page.GetPageModel());
            return page;
        }

        public static IBasePage<TPageModel> GetPageAsNewInstance<TPageModel>(this Application app) where TPageModel : class, IBasePageModel =>
            XamvvmCore.Factory.GetPageAsNewInstance<TPageModel>(null);
    }

    /// <summary>Receiver: a page (CustomTabBarPage) or a page got from the factory.</summary>
    public static class PageExtensions
    {
        public static TPageModel GetPageModel<TPageModel>(this IBasePage<TPageModel> page) where TPageModel : class, IBasePageModel =>
            XamvvmCore.Factory.ModelOf(page as Page) as TPageModel
            ?? page.ViewModel as TPageModel
            ?? (page as BindableObject)?.BindingContext as TPageModel;

        public static IBasePage<TPageModel> GetPageAsNewInstance<TPageModel>(this IBasePage<IBasePageModel> page) where TPageModel : class, IBasePageModel =>
            XamvvmCore.Factory.GetPageAsNewInstance<TPageModel>(null);
    }

    /// <summary>Receiver: the calling page model. Pushes go to the NavigationPage its page is shown in (else the
    /// NavigationPage of what is on screen; with none, modally); modal pushes and pops go to the app's modal stack.</summary>
    public static class PageModelExtensions
    {
        /// <summary>The page paired with this page model while it is on screen (in MainPage, a navigation stack,
        /// a tab or the modal stack); otherwise, e.g. after it was popped, the page now on top.</summary>
        public static Page GetCurrentPage(this IBasePageModel pageModel)
        {
            var page = XamvvmCore.Factory.PageOf(pageModel);
            var main = XamvvmCore.Factory.App?.MainPage;
            if (main == null)
                return page;
            if (page != null && Shown(main).Concat(main.Navigation.ModalStack.SelectMany(Shown)).Contains(page))
                return page;
            return Top(main.Navigation.ModalStack.LastOrDefault() ?? main).Last();
        }

        public static IBasePage<TPageModel> GetPageAsNewInstance<TPageModel>(this IBasePageModel pageModel, TPageModel setPageModel)
            where TPageModel : class, IBasePageModel =>
            XamvvmCore.Factory.GetPageAsNewInstance(setPageModel);

        /// <summary>Makes the page for <typeparamref name="TPageModel"/> the app's MainPage: closes every modal
        /// page, takes the page from the cache (all cached pages are dropped first when
        /// <paramref name="clearCache"/> is true) and pops a NavigationPage back to its root.</summary>
        public static async Task SetNewRootAndResetAsync<TPageModel>(this IBasePageModel pageModel, bool? clearCache = null)
            where TPageModel : class, IBasePageModel
        {
            var factory = XamvvmCore.Factory;
            if (clearCache == true)
                factory.ClearCache();
            var app = factory.App;
            var modals = app.MainPage?.Navigation;
            while (modals != null && modals.ModalStack.Count > 0)
                await modals.PopModalAsync(false);
            var page = factory.CachedPage(typeof(TPageModel), null);
            if (page is NavigationPage nav && nav.Navigation.NavigationStack.Count > 1)
                await nav.PopToRootAsync(false);
            app.MainPage = page;
        }

        public static Task PushPageAsync<TPageModel>(this IBasePageModel pageModel, IBasePage<TPageModel> page,
            Action<TPageModel> executeOnPageModel = null, bool animated = true) where TPageModel : class, IBasePageModel
        {
            executeOnPageModel?.Invoke(page.GetPageModel());
            return Push(pageModel, (Page)page, animated);
        }

        public static Task PushPageAsNewInstanceAsync<TPageModel>(this IBasePageModel pageModel, Action<TPageModel> executeOnPageModel)
            where TPageModel : class, IBasePageModel
        {
            var page = NewPage(executeOnPageModel);
            return Push(pageModel, page, true);
        }

        public static Task PushModalPageAsNewInstanceAsync<TPageModel>(this IBasePageModel pageModel, Action<TPageModel> executeOnPageModel)
            where TPageModel : class, IBasePageModel
        {
            var page = NewPage(executeOnPageModel);
            return ModalNavigation().PushModalAsync(page, true);
        }

        /// <summary>Goes back in this page model's NavigationPage; when that is at its root (or there is none),
        /// closes the top modal page instead.</summary>
        public static Task PopPageAsync(this IBasePageModel pageModel)
        {
            var nav = NavigationPageOf(pageModel);
            if (nav != null && nav.Navigation.NavigationStack.Count > 1)
                return nav.PopAsync(true);
            var modals = ModalNavigation();
            return modals.ModalStack.Count > 0 ? modals.PopModalAsync(true) : Task.CompletedTask;
        }

        public static Task PopModalPageAsync(this IBasePageModel pageModel) => ModalNavigation().PopModalAsync(true);

        /// <summary>Takes the page off wherever it is shown: popped when on top of its NavigationPage or of the
        /// modal stack, otherwise removed from its navigation stack.</summary>
        public static Task RemovePageAsync<TPageModel>(this IBasePageModel pageModel, IBasePage<TPageModel> page)
            where TPageModel : class, IBasePageModel
        {
            var target = (Page)page;
            var modals = ModalNavigation();
            if (modals.ModalStack.LastOrDefault() == target)
                return modals.PopModalAsync(true);
            if (target.Parent is NavigationPage nav)
            {
                if (nav.CurrentPage == target)
                    return nav.PopAsync(true);
                nav.Navigation.RemovePage(target);
            }
            return Task.CompletedTask;
        }

        // ---- helpers ----

        static Page NewPage<TPageModel>(Action<TPageModel> executeOnPageModel) where TPageModel : class, IBasePageModel
        {
            var factory = XamvvmCore.Factory;
            var page = factory.NewPage(typeof(TPageModel), null);
            executeOnPageModel?.Invoke((TPageModel)factory.ModelOf(page));
            return page;
        }

        static Task Push(IBasePageModel pageModel, Page page, bool animated)
        {
            var nav = NavigationPageOf(pageModel);
            return nav != null ? nav.PushAsync(page, animated) : ModalNavigation().PushModalAsync(page, animated);
        }

        /// <summary>The NavigationPage the page model's page sits in; else the innermost one on screen.</summary>
        static NavigationPage NavigationPageOf(IBasePageModel pageModel)
        {
            for (Element e = XamvvmCore.Factory.PageOf(pageModel); e != null; e = e.Parent)
                if (e is NavigationPage nav)
                    return nav;
            var main = XamvvmCore.Factory.App?.MainPage;
            return main == null ? null : Top(main.Navigation.ModalStack.LastOrDefault() ?? main).OfType<NavigationPage>().LastOrDefault();
        }

        static INavigation ModalNavigation() =>
            XamvvmCore.Factory.App?.MainPage?.Navigation
            ?? throw new InvalidOperationException("Xamvvm: the application has no MainPage to navigate from.");

        /// <summary>The chain of pages on screen from <paramref name="page"/> down (NavigationPage current page,
        /// selected tab, flyout detail).</summary>
        static IEnumerable<Page> Top(Page page)
        {
            while (page != null)
            {
                yield return page;
                page = page is NavigationPage nav ? nav.CurrentPage
                    : page is MultiPage<Page> tabs ? tabs.CurrentPage
                    : page is FlyoutPage flyout ? flyout.Detail
                    : null;
            }
        }

        /// <summary><paramref name="page"/> and every page it holds (navigation stacks, tabs, flyout).</summary>
        static IEnumerable<Page> Shown(Page page)
        {
            if (page == null)
                yield break;
            yield return page;
            var children = page is NavigationPage nav ? nav.Navigation.NavigationStack
                : page is MultiPage<Page> tabs ? (IEnumerable<Page>)tabs.Children
                : page is FlyoutPage flyout ? new[] { flyout.Flyout, flyout.Detail }
                : Enumerable.Empty<Page>();
            foreach (var child in children.ToList())
                foreach (var shown in Shown(child))
                    yield return shown;
        }
    }
}
