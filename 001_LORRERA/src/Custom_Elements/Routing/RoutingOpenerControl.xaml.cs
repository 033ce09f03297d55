/*
 * Shows a routing entry point driven by a bound issues page model. The constructor builds two
 * commands. The open command shows a popup modal carrying the model's date, the current user's
 * technician id and the general route info. It is enabled only while that route info is non-null.
 * The modal is handed the complete-route command, which writes the picked route back to the model
 * and copies its origin address onto RountingOpener. Each time a non-null ViewModel is set,
 * MapChanges subscribes to the model to keep RountingOpener's visibility, origin address and issue
 * values in step.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.XamForms;
using Rg.Plugins.Popup.Services;
using LORRERA.Custom_Elements.Routing;
using LORRERA.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace LORRERA.Custom_Elements.Routing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RoutingOpenerControl : ContentView
    {
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create(nameof(ViewModel), typeof(IssuesPageModel), typeof(RountingOpener), default(IssuesPageModel),
                BindingMode.OneWay, propertyChanged: IssuesPageModelChanged);

        public IssuesPageModel ViewModel
        {
            get => (IssuesPageModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Pushes the new bound value into the ViewModel property, which the WhenAnyValue
        /// subscription in the constructor observes.
        /// </summary>
        private static void IssuesPageModelChanged(BindableObject bindable, object oldValue, object newValue) => ((RoutingOpenerControl)bindable).ViewModel = (IssuesPageModel)newValue;

        public ICommand OpenModelCommand { get; set; }
        public ICommand CompleteRouteCommand { get; set; }

        public RoutingOpenerControl()
        {
            var app = (App)Application.Current;

            // Emits false while CurrentGeneralInfoRoute is null, and this value gates whether
            // OpenModelCommand can run.
            var canOpenModel = this.WhenAnyValue(x => x.ViewModel.CurrentGeneralInfoRoute).Select(x => x != null);

            // Stores the chosen route on the model and shows its origin address right away,
            // without waiting for the CurrentRoute subscription in MapChanges.
            CompleteRouteCommand = ReactiveCommand.CreateFromTask(async (WebService.CurrentRoute x) =>
            {
                ViewModel.CurrentRoute = x;
                RountingOpener.AddressOrigin = x.origin.full_address;
                return;
            });

            OpenModelCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await PopupNavigation.Instance.PushAsync(new RoutingModal
                {
                    Date = ViewModel.Date,
                    TechnicianId = app.Data.CurrentUser.ID_PRESTADOR_TECNICO,
                    GeneralInfoRoute = ViewModel.CurrentGeneralInfoRoute,
                    CompleteRouteCommand = CompleteRouteCommand
                });
            }, canOpenModel);

            InitializeComponent();

            // A null ViewModel is filtered out, so MapChanges only ever receives a model it can
            // subscribe to.
            this.WhenAnyValue(x => x.ViewModel)
                .Where(x => x != null)
                .Subscribe(MapChanges);
        }

        private void MapChanges(IssuesPageModel view)
        {
            var connectionOrSimulated = ((App)Application.Current).Service.WhenAnyValue(x => x.CurrentConnectionState);

            // The opener is shown only when AllItems is loaded and at least one item has its start
            // hour enabled with HORA_INICIO empty. The Date must also be no later than
            // AddWorkdays(today, 1). For example, one such item and today's date give true.
            view.WhenAnyValue(x => x.Date, x => x.AllItems)
                .Select(x =>
                {
                    if (x.Item2 == null) return false;
                    var count = x.Item2.Where(visita => visita.IsHoraInicioEnabled && string.IsNullOrEmpty(visita.HORA_INICIO)).Count();
                    return x.Item1 <= DorvoLio.Utils.Utils.AddWorkdays(DateTime.Today.Date, 1) && count > 0;
                }
                )
                .CombineLatest(connectionOrSimulated, (show, connected) => show && (connected != ConnectionState.SIMULATED_NO_INTERNET))
                .Subscribe(eic);

            view.WhenAnyValue(x => x.CurrentRoute).Subscribe(x =>
            {
                // A missing route, a missing origin or an "invalid" status clears the address
                // instead of showing a stale one.
                if (x == null || x.origin == null || x.status == "invalid")
                {
                    RountingOpener.AddressOrigin = null;
                }
                else
                {
                    RountingOpener.AddressOrigin = x.origin.full_address;
                }
            });


            view.WhenAnyValue(x => x.AllItems, x => x.IssuesScheduleComplete, x => x.NewIssues)
                .Where(x => x.Item1 != null)
                .Subscribe((tuple) =>
                {
                    RountingOpener.IssuesScheduleComplete = tuple.Item2;
                    RountingOpener.NewIssues = tuple.Item3;
                });
        }

        /// <summary>
        /// Keeps this control's visibility and RountingOpener's visibility equal.
        /// </summary>
        void eic(bool x) => IsVisible = RountingOpener.IsVisible = x;
    }
}
