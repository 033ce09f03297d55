/*
 * Serves as the application's ReactiveUI screen. It holds the routing state that drives navigation
 * and registers itself in the dependency resolver as the IScreen, so anything resolving IScreen
 * shares this one navigation stack.
 */
using PanCardView;
using Plugin.Connectivity.Abstractions;
using ReactiveUI;
using Splat;

namespace LORRERA
{
    using System.Collections.Generic;
    using System.Reactive;
    using LORRERA.API.ResponseTypes;
    using LORRERA.Services.Responses;
    using Xamarin.Forms;

    public class AppState : ReactiveObject, IScreen
    {
        private RoutingState _router;
        public RoutingState Router
        {
            get { return _router; }
            private set { this.RaiseAndSetIfChanged(ref _router, value); }
        }

        /// <summary>
        /// With no arguments, a new RoutingState is created and registration goes into Splat's
        /// global Locator.CurrentMutable; tests can pass their own resolver and router instead.
        /// </summary>
        public AppState(IMutableDependencyResolver dependencyResolver = null, RoutingState router = null)
        {
            Router = router ?? new RoutingState();

            RegisterParts(dependencyResolver ?? Locator.CurrentMutable);
        }

        // Register additional services / parts used in this application.
        private void RegisterParts(IMutableDependencyResolver dependencyResolver)
        {
            // RegisterConstant stores this exact instance, so each later lookup of IScreen returns
            // this AppState.
            dependencyResolver.RegisterConstant(this, typeof (IScreen));
        }
        
        public IList<VisitaPrestador> Visitas { get; }
        public IList<PrestadorTecnico> Prestadores { get; }
        public IList<Questionario> Questionarios { get; }
        public ReactiveCommand<Unit, Unit> LoadVisitas { get; }
        public ReactiveCommand<Unit, Unit> LoadPrestadores { get; }
        public ReactiveCommand<Unit, Unit> LoadQuestionarios { get; }
        public IList<VisitaPrestador> VisitasEmAndamento { get; }
    }
}
