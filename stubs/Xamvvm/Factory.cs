// Stand-in for the Xamvvm.Forms.RxUI package (not served here): the factory that pairs page models with
// Xamarin.Forms pages (explicit registrations, then pages implementing IBasePage<TPM> / IViewFor<TPM>, then
// the XxxPageModel -> XxxPage / XxxView name rule), makes and binds them, and caches one page per page-model
// type unless [DisableCache] says otherwise. Written from App.xaml.cs / App2.xaml.cs / AppData.cs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ReactiveUI;
using Xamarin.Forms;

namespace Xamvvm
{
    public class XamvvmFormsRxUIFactory : IBaseFactoryCaching
    {
        static readonly ConcurrentDictionary<Type, Type> PageTypes = new ConcurrentDictionary<Type, Type>();

        readonly Application _app;
        readonly object _gate = new object();
        readonly Dictionary<Type, Func<IBasePageModel>> _modelCreators = new Dictionary<Type, Func<IBasePageModel>>();
        readonly Dictionary<Type, Func<Page>> _pageCreators = new Dictionary<Type, Func<Page>>();
        readonly Dictionary<Type, Page> _cache = new Dictionary<Type, Page>();
        readonly ConditionalWeakTable<object, Page> _pageOf = new ConditionalWeakTable<object, Page>();
        readonly ConditionalWeakTable<Page, object> _modelOf = new ConditionalWeakTable<Page, object>();

        public XamvvmFormsRxUIFactory(Application app) => _app = app;

        internal Application App => Application.Current ?? _app;

        /// <summary>Pages for <typeparamref name="TNavPageModel"/> are NavigationPages around the page
        /// <paramref name="createRoot"/> returns.</summary>
        [Obsolete]
        public void RegisterNavigationPage<TNavPageModel>(Func<IBasePage<IBasePageModel>> createRoot)
            where TNavPageModel : class, IBasePageModel
        {
            lock (_gate)
                _pageCreators[typeof(TNavPageModel)] = () => new NavigatorPage<TNavPageModel>((Page)createRoot());
        }

        [Obsolete]
        public void RegisterPage<TPageModel>(Func<TPageModel> createPageModel, Func<IBasePage<TPageModel>> createPage)
            where TPageModel : class, IBasePageModel
        {
            lock (_gate)
            {
                _modelCreators[typeof(TPageModel)] = createPageModel;
                _pageCreators[typeof(TPageModel)] = () => (Page)createPage();
            }
        }

        public IBasePage<TPageModel> GetPageAsNewInstance<TPageModel>(TPageModel pageModel) where TPageModel : class, IBasePageModel =>
            AsBasePage<TPageModel>(NewPage(typeof(TPageModel), pageModel));

        // ---- used by the extension methods ----

        internal static IBasePage<TPageModel> AsBasePage<TPageModel>(Page page) where TPageModel : class, IBasePageModel =>
            page as IBasePage<TPageModel>
            ?? throw new InvalidCastException($"Xamvvm: {page.GetType().FullName} does not implement IBasePage<{typeof(TPageModel).Name}>.");

        /// <summary>A new page for the page-model type, bound to <paramref name="pageModel"/> or to a new one.</summary>
        internal Page NewPage(Type pageModelType, object pageModel)
        {
            Func<Page> createPage;
            Func<IBasePageModel> createModel;
            lock (_gate)
            {
                _pageCreators.TryGetValue(pageModelType, out createPage);
                _modelCreators.TryGetValue(pageModelType, out createModel);
            }
            if (pageModel == null)
                pageModel = createModel != null ? createModel() : Activator.CreateInstance(pageModelType);
            var page = createPage != null ? createPage() : (Page)Activator.CreateInstance(FindPageType(pageModelType));
            Bind(page, pageModel);
            return page;
        }

        /// <summary>The cached page for the page-model type (made and cached on first use unless [DisableCache]
        /// is on the page model or the page); rebound when <paramref name="pageModel"/> is given.</summary>
        internal Page CachedPage(Type pageModelType, object pageModel)
        {
            lock (_gate)
            {
                if (_cache.TryGetValue(pageModelType, out var cached))
                {
                    if (pageModel != null)
                        Bind(cached, pageModel);
                    return cached;
                }
                var page = NewPage(pageModelType, pageModel);
                if (!NoCache(pageModelType) && !NoCache(page.GetType()))
                    _cache[pageModelType] = page;
                return page;
            }
        }

        internal void ClearCache()
        {
            lock (_gate)
                _cache.Clear();
        }

        internal Page PageOf(object pageModel)
        {
            lock (_gate)
                return pageModel != null && _pageOf.TryGetValue(pageModel, out var page) ? page : null;
        }

        internal object ModelOf(Page page)
        {
            lock (_gate)
                return page != null && _modelOf.TryGetValue(page, out var model) ? model : null;
        }

        /// <summary>Pairs page and model: BindingContext (not on NavigationPages, whose context would flow into
        /// the pages they show), IViewFor.ViewModel and the page's own public typed ViewModel property.</summary>
        void Bind(Page page, object pageModel)
        {
            if (!(page is NavigationPage))
                page.BindingContext = pageModel;
            if (page is IViewFor view)
                view.ViewModel = pageModel;
            var typed = page.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.Name == "ViewModel" && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0
                                     && p.PropertyType != typeof(object) && p.PropertyType.IsInstanceOfType(pageModel));
            typed?.SetValue(page, pageModel);
            lock (_gate)
            {
                if (_modelOf.TryGetValue(page, out var old) && _pageOf.TryGetValue(old, out var oldPage) && oldPage == page)
                    _pageOf.Remove(old);
                _modelOf.Remove(page);
                _modelOf.Add(page, pageModel);
                _pageOf.Remove(pageModel);
                _pageOf.Add(pageModel, page);
            }
        }

        static bool NoCache(Type type) => type.IsDefined(typeof(DisableCacheAttribute), true);

        /// <summary>The page class for a page model, looked up in the page model's assembly: pages implementing
        /// IBasePage&lt;TPM&gt;, else IViewFor&lt;TPM&gt; (exact type argument), preferring the name rule; else the
        /// name rule alone.</summary>
        static Type FindPageType(Type pageModelType) => PageTypes.GetOrAdd(pageModelType, pm =>
        {
            Type[] types;
            try { types = pm.Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var pages = types.Where(t => typeof(Page).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters
                                         && t.GetConstructor(Type.EmptyTypes) != null).ToList();
            var names = PageNames(pm.Name);

            Type Pick(IEnumerable<Type> candidates, bool nameRequired)
            {
                var list = candidates.ToList();
                return list.Where(t => names.Contains(t.Name)).OrderBy(t => NamespaceRank(t, pm)).ThenBy(t => names.IndexOf(t.Name)).FirstOrDefault()
                       ?? (nameRequired ? null : list.OrderBy(t => typeof(NavigationPage).IsAssignableFrom(t)).ThenBy(t => t.FullName).FirstOrDefault());
            }

            return Pick(pages.Where(t => t.GetInterfaces().Contains(typeof(IBasePage<>).MakeGenericType(pm))), false)
                   ?? Pick(pages.Where(t => t.GetInterfaces().Contains(typeof(IViewFor<>).MakeGenericType(pm))), false)
                   ?? Pick(pages, true)
                   ?? throw new InvalidOperationException($"Xamvvm: no page found for {pm.FullName}.");
        });

        static List<string> PageNames(string pageModelName)
        {
            foreach (var (suffix, endings) in new[]
                     {
                         ("PageModel", new[] { "Page", "View", "" }),
                         ("ViewModel", new[] { "View", "Page", "" }),
                         ("Model", new[] { "Page", "View", "" }),
                     })
            {
                if (pageModelName.Length > suffix.Length && pageModelName.EndsWith(suffix, StringComparison.Ordinal))
                {
                    var stem = pageModelName.Substring(0, pageModelName.Length - suffix.Length);
                    return endings.Select(e => stem + e).ToList();
                }
            }
            return new List<string>();
        }

        static int NamespaceRank(Type page, Type pageModel)
        {
            var ns = pageModel.Namespace ?? "";
            if (page.Namespace == pageModel.Namespace) return 0;
            if (page.Namespace == ns.Replace("PageModels", "Pages") || page.Namespace == ns.Replace("ViewModels", "Views")) return 1;
            return 2;
        }
    }

    /// <summary>The NavigationPage made for a RegisterNavigationPage model; it is the IBasePage of that model.</summary>
    internal sealed class NavigatorPage<TNavPageModel> : NavigationPage, IBasePage<TNavPageModel>
        where TNavPageModel : class, IBasePageModel
    {
        public NavigatorPage(Page root) : base(root) { }

        object IViewFor.ViewModel { get; set; }
    }
}
