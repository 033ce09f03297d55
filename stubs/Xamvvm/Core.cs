// Stand-in for the Xamvvm package (Xamvvm.Core / Xamvvm.Forms; not served here): the page and page-model
// contracts, the [DisableCache] marker, the small IoC container and the current-factory holder, written from
// the app's callers (App.xaml.cs, AppData.cs, LORRERAPageModel.cs, the pages implementing IBasePage<T>).
using System;
using System.Collections.Concurrent;
using ReactiveUI;

namespace Xamvvm
{
    /// <summary>Marks a class as a page model that Xamvvm can pair with a page.</summary>
    public interface IBasePageModel { }

    /// <summary>A page model with no members of its own (the app's navigators derive from it).</summary>
    public class BasePageModel : IBasePageModel { }

    /// <summary>
    /// A page shown for <typeparamref name="TPageModel"/>. It is an <see cref="IViewFor"/> (pages implement
    /// <c>object IViewFor.ViewModel</c> explicitly) and covariant, so an <c>IBasePage&lt;StartPageModel&gt;</c>
    /// is an <c>IBasePage&lt;IBasePageModel&gt;</c> (the factory's registrations rely on that).
    /// </summary>
    public interface IBasePage<out TPageModel> : IViewFor where TPageModel : class, IBasePageModel { }

    /// <summary>On a page model or page class: its pages are never kept in the factory's cache.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class DisableCacheAttribute : Attribute { }

    /// <summary>The factory contract the app reaches through <see cref="XamvvmCore.CurrentFactory"/>.</summary>
    public interface IBaseFactoryCaching
    {
        /// <summary>A new page for <typeparamref name="TPageModel"/>, bound to <paramref name="pageModel"/>
        /// (a new page model when null).</summary>
        IBasePage<TPageModel> GetPageAsNewInstance<TPageModel>(TPageModel pageModel) where TPageModel : class, IBasePageModel;
    }

    /// <summary>Holds the factory every Xamvvm extension method works through.</summary>
    public static class XamvvmCore
    {
        public static IBaseFactoryCaching CurrentFactory { get; private set; }

        public static void SetCurrentFactory(IBaseFactoryCaching factory) =>
            CurrentFactory = factory ?? throw new ArgumentNullException(nameof(factory));

        internal static XamvvmFormsRxUIFactory Factory =>
            CurrentFactory as XamvvmFormsRxUIFactory
            ?? throw new InvalidOperationException("Xamvvm: call XamvvmCore.SetCurrentFactory(new XamvvmFormsRxUIFactory(app)) first.");
    }

    /// <summary>A small container: singletons made on first resolve; unregistered concrete types are made new.</summary>
    public static class XamvvmIoC
    {
        static readonly ConcurrentDictionary<Type, Lazy<object>> Singletons = new ConcurrentDictionary<Type, Lazy<object>>();

        public static void RegisterSingleton<TInterface, TImplementation>() where TImplementation : class, TInterface =>
            Singletons[typeof(TInterface)] = new Lazy<object>(() => Activator.CreateInstance(typeof(TImplementation)));

        public static T Resolve<T>()
        {
            if (Singletons.TryGetValue(typeof(T), out var instance))
                return (T)instance.Value;
            if (typeof(T).IsInterface || typeof(T).IsAbstract)
                throw new InvalidOperationException($"XamvvmIoC: nothing registered for {typeof(T).FullName}.");
            return (T)Activator.CreateInstance(typeof(T));
        }
    }
}

// `using Xamvvm.Presenter;` and `using Xamvvm.Navigation;` (DistributePage.6.xaml.cs) need these namespaces to
// exist; nothing from them is used. There is deliberately no namespace XamvvmCore: it would shadow the class
// Xamvvm.XamvvmCore at the app's call sites (see notes/packages.md §14.1).
namespace Xamvvm.Presenter { internal static class NamespaceAnchor { } }
namespace Xamvvm.Navigation { internal static class NamespaceAnchor { } }
