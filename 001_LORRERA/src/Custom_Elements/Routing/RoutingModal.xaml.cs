/*
 * Runs a two-step popup that picks a route's starting point and then requests the route. In step 1
 * the start comes from the device's location, from a typed address geocoded by the web service, or
 * from a LocationDTO passed to GoToStep2Command. Each of these paths ends in SetPositionGoToStep2,
 * which shows step 2, centres the map and places one pin. While the map is panned, a subscription
 * keeps that pin on the visible centre, and RouteCommand sends that centre to the service together
 * with the checkbox state, TechnicianId and Date. A non-null result goes to the caller-supplied
 * CompleteRouteCommand, and then the popups close.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using Plugin.Geolocator;
using ReactiveUI;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using LORRERA.Services;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;
using static LORRERA.Services.WebService;

namespace LORRERA.Custom_Elements.Routing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RoutingModal : PopupPage
    {
        #region Bindable Props

        public static readonly BindableProperty GeneralInfoRouteProperty = BindableProperty.Create(
            nameof(GeneralInfoRoute),
            typeof(GeneralInfoRoute),
            typeof(RoutingModal),
            default(GeneralInfoRoute));
        public GeneralInfoRoute GeneralInfoRoute
        {
            get { return (GeneralInfoRoute) GetValue(GeneralInfoRouteProperty); }
            set { SetValue(GeneralInfoRouteProperty, value); }
        }

        public static readonly BindableProperty ErrorMessageProperty = BindableProperty.Create(
            nameof(ErrorMessage),
            typeof(string),
            typeof(RoutingModal),
            null);
        public string ErrorMessage
        {
            get { return (string) GetValue(ErrorMessageProperty); }
            set { SetValue(ErrorMessageProperty, value); }
        }

        public static readonly BindableProperty CurrentLocationLabelProperty = BindableProperty.Create(
            nameof(CurrentLocationLabel),
            typeof(string),
            typeof(RoutingModal),
            null);
        public string CurrentLocationLabel
        {
            get { return (string) GetValue(CurrentLocationLabelProperty); }
            set { SetValue(CurrentLocationLabelProperty, value); }
        }

        /// <summary>
        /// Not read by this page except in RouteCommand, which forwards it to Service.GetRoute
        /// as-is, so a null value is sent unchanged.
        /// </summary>
        public static readonly BindableProperty TechnicianIdProperty = BindableProperty.Create(
            nameof(TechnicianId),
            typeof(string),
            typeof(RoutingModal),
            null);
        public string TechnicianId
        {
            get { return (string) GetValue(TechnicianIdProperty); }
            set { SetValue(TechnicianIdProperty, value); }
        }

        /// <summary>
        /// Forwarded to GetRoute like TechnicianId; if the host never sets it, default(DateTime) is
        /// sent.
        /// </summary>
        public static readonly BindableProperty DateProperty = BindableProperty.Create(
            nameof(Date),
            typeof(DateTime),
            typeof(RoutingModal),
            default(DateTime));
        public DateTime Date
        {
            get { return (DateTime) GetValue(DateProperty); }
            set { SetValue(DateProperty, value); }
        }

        /// <summary>
        /// Set to true at the start of each lookup command and reset in a finally block, so it
        /// clears after errors and early returns too.
        /// </summary>
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(
            nameof(IsBusy),
            typeof(bool),
            typeof(RoutingModal),
            false);
        public bool IsBusy
        {
            get { return (bool) GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }
        #endregion

        #region Commands

        public ICommand CloseCommand { get; set; }
        public ICommand GoToStep2Command { get; set; }
        public ICommand GoToStep1Command { get; set; }
        public ICommand RouteCommand { get; set; }
        public ICommand ToggleSameDestinationCommand { get; set; }
        public ICommand SearchAddressCommand { get; set; }
        public ICommand UseCurrentPositionCommand { get; set; }
        /// <summary>
        /// Never assigned here; the host sets it to receive the route result, and RouteCommand
        /// calls it with ?. so leaving it null only skips the hand-off.
        /// </summary>
        public ICommand CompleteRouteCommand { get; set; }

        #endregion

        /// <summary>
        /// Uses the App's shared WebService when the current application is App; otherwise this
        /// page creates its own instance.
        /// </summary>
        private readonly WebService Service = Application.Current is App
            ? ((App)Application.Current).Service
            : new WebService();

        public RoutingModal()
        {
            // Expects a LocationDTO as the command parameter and forwards it to
            // SetPositionGoToStep2.
            GoToStep2Command = ReactiveCommand.CreateFromTask<LocationDTO>(SetPositionGoToStep2);
            ToggleSameDestinationCommand = ReactiveCommand.Create(() =>
            {
                // Flips the checkbox whose IsChecked value RouteCommand passes to GetRoute.
                SameDestination.IsChecked = !SameDestination.IsChecked;
            });
            // Only swaps visibility; the old pin stays on the map until the next
            // SetPositionGoToStep2 clears it.
            GoToStep1Command = ReactiveCommand.CreateFromTask(async () =>
            {
                Step1.IsVisible = true;
                Step2.IsVisible = false;
                ErrorMessage = null;
            });

            CloseCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                ErrorMessage = null;
                // PopAllAsync removes every popup on the stack, not only this one.
                await PopupNavigation.Instance.PopAllAsync();
            });

            UseCurrentPositionCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                IsBusy = true;
                ErrorMessage = null;
                try
                {
                    // The last known location is cached and may be null when none is stored;
                    // a fresh position is then requested, and failures are caught below.
                    var position = await CrossGeolocator.Current.GetLastKnownLocationAsync()
                        ?? await CrossGeolocator.Current.GetPositionAsync();
                    // "Seu local" becomes both the step 2 label and the pin's address text.
                    await SetPositionGoToStep2(
                        new LocationDTO
                        {
                            label = "Seu local",
                            latLng = new LocationRouting
                            {
                                lat = position.Latitude,
                                lng = position.Longitude
                            }
                        }
                    );
                }
                catch (Exception)
                {
                    ErrorMessage = "Erro ao buscar sua localização. Por favor, verifique as permissões e tente novamente";
                }
                finally
                {
                    IsBusy = false;
                }
            });

            SearchAddressCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                IsBusy = true;
                ErrorMessage = null;
                try
                {
                    // Empty input is rejected before any network call, with the same message as a
                    // failed lookup.
                    if (string.IsNullOrEmpty(AddressEntry.Text))
                    {
                        ErrorMessage = "Local não encontrado. Reveja os dados do endereço.";
                        return;
                    }
                    // A null result means the service found no match; its full_address and latLng
                    // feed the pin and label.
                    var result = await Service.GetLocationFromAddress(AddressEntry.Text);
                    if (result == null)
                    {
                        ErrorMessage = "Local não encontrado. Reveja os dados do endereço.";
                        return;
                    }

                    await SetPositionGoToStep2(
                        new LocationDTO
                        {
                            label = result.full_address,
                            latLng = result.latLng
                        }
                    );
                }
                catch (Exception)
                {
                    ErrorMessage = "Local não encontrado. Reveja os dados do endereço.";
                }
                finally
                {
                    IsBusy = false;
                }
            });

            RouteCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                IsBusy = true;
                ErrorMessage = null;
                try
                {
                    // The map's visible centre is used rather than the first location, because the
                    // pin follows the centre and the user can pan to refine the start. If
                    // VisibleRegion is not yet available, the resulting exception becomes the
                    // error message.
                    var result = await Service.GetRoute(
                        new LocationRouting
                        {
                            lat = Map.VisibleRegion.Center.Latitude,
                            lng = Map.VisibleRegion.Center.Longitude,
                        }, 
                        SameDestination.IsChecked, 
                        TechnicianId, 
                        Date
                    );
                    if (result == null)
                    {
                        ErrorMessage = "Local não encontrado. Reveja os dados do endereço.";
                        return;
                    }

                    // The result is handed to the host before the popups are closed.
                    CompleteRouteCommand?.Execute(result);

                    CloseCommand.Execute(Unit.Default);
                }
                catch (Exception)
                {
                    ErrorMessage = "Local não encontrado. Reveja os dados do endereço.";
                }
                finally
                {
                    IsBusy = false;
                }
            });

            // The commands are auto-properties with no change notification, so they are created
            // before InitializeComponent. Their bodies touch the named XAML elements only when
            // they run.
            InitializeComponent();

            // Drags the first pin to each new visible centre. The inequality check skips redundant
            // writes, and the Count check ignores region changes before a pin exists.
            Map.WhenAnyValue(x => x.VisibleRegion).Subscribe(x =>
            {
                if (Map.Pins.Count > 0 && x.Center != Map.Pins[0].Position)
                {
                    Map.Pins[0].Position = x.Center;
                }
            });
        }

        /// <summary>
        /// Switches to step 2 and resets the map to a single pin at the given location. It reads
        /// arg.latLng without a null check, so callers must supply coordinates.
        /// </summary>
        private async Task SetPositionGoToStep2(LocationDTO arg)
        {
            ErrorMessage = null;
            CurrentLocationLabel = arg.label;
            Step2.IsVisible = true;
            Step1.IsVisible = false;


            var position = new Position(arg.latLng.lat, arg.latLng.lng);
            var mapSpan = MapSpan.FromCenterAndRadius(position, Distance.FromKilometers(0.444));

            // Clearing first keeps exactly one pin, which the VisibleRegion subscription addresses
            // as Pins[0].
            Map.Pins.Clear();
            // Moving the region may raise VisibleRegion changes. Because the pin is added
            // afterwards, those changes only start moving it once it exists.
            Map.MoveToRegion(mapSpan);

            var pin = new Pin
            {
                Label = "Ponto de partida",
                Address = arg.label,
                Type = PinType.Place,
                Position = position
            };

            Map.Pins.Add(pin);

        }
    }
}
