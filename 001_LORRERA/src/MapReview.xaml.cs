/*
 * Setting ViewModel schedules the map to be built one second later on the main thread, and
 * DisplayMap then adds a street map to the grid. DisplayMap starts CenterMap, which tries the
 * device location first and otherwise the first view-model pin. It also subscribes to the view
 * model's Pins so that each new collection replaces the pins shown on the map. HasPosition is
 * shared between the two: while it is false, the subscription centers on the first pin it adds.
 */
using System;
using Xamvvm;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System.Threading.Tasks;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using System.Reactive.Linq;
using System.Linq;
using ReactiveUI;
using ReactiveUI.XamForms;
using Xamarin.Forms.Maps;
using Position = Xamarin.Forms.Maps.Position;
using PanCardView.Extensions;

namespace LORRERA
{
    public partial class MapReview : ContentPage, IBasePage<MapReviewPageModel>, IViewFor<MapReviewPageModel>
    {
        #region Properties

        /// <summary>
        /// The setter runs ConfigureObservables on every assignment, so each assignment schedules
        /// another DisplayMap, and each DisplayMap adds another map to the grid.
        /// </summary>
        MapReviewPageModel _ViewModel;
        public MapReviewPageModel ViewModel
        {
            get => _ViewModel;
            set
            {
                _ViewModel = value;
                ConfigureObservables();
            }
        }

        object IViewFor.ViewModel { get; set; }

        Map MainMap;

        /// <summary>
        /// Reset to false when CenterMap starts and set to true however CenterMap ends, even if it
        /// never moved the map.
        /// </summary>
        bool HasPosition;
        #endregion
        #region Methods
        void PutPins()
        {
            var position = new Position(37, -12); // lat/long

            var pin = new Pin
            {
                Type = PinType.SearchResult,
                Position = position,
                Label = "custom pin",
                Address = "custom detail info"
            };

            this.MainMap.Pins.Add(pin);
        }
        #endregion
        #region .ctor
        public MapReview()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
        }
        #endregion


        async void CenterMap()
        {
            HasPosition = false;
            var locator = CrossGeolocator.Current;
            // Asks the geolocator for an accuracy of 50 metres.
            locator.DesiredAccuracy = 50;

            try
            {
                // Waits up to 5 seconds. A null result or any exception falls back to centering on
                // the first pin.
                var position = await locator.GetPositionAsync(TimeSpan.FromSeconds(5));

                if (position != null)
                {
                    // Shows a region with a 5 km radius around the device.
                    var span = MapSpan.FromCenterAndRadius(new Position(position.Latitude, position.Longitude), Distance.FromKilometers(5));

                    MainMap.MoveToRegion(span);
                    HasPosition = true;
                    return;
                }

                if (ViewModel != null && ViewModel.Pins != null && ViewModel.Pins.Count() > 0)
                {
                    var span = MapSpan.FromCenterAndRadius(ViewModel.Pins.First().Position, Distance.FromKilometers(5));
                    MainMap.MoveToRegion(span);
                }
                // Set even when there are no pins, so the subscription will not center the map
                // later.
                HasPosition = true;
            }
            catch (Exception)
            {
                if (ViewModel != null && ViewModel.Pins != null && ViewModel.Pins.Count() > 0)
                {
                    var span = MapSpan.FromCenterAndRadius(ViewModel.Pins.First().Position, Distance.FromKilometers(5));
                    MainMap.MoveToRegion(span);
                }
                HasPosition = true;
            }
        }

        void ConfigureObservables()
        {
            // The continuation runs off the UI thread, so map creation is sent back to the main
            // thread.
            Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(arg =>
            {
                Device.BeginInvokeOnMainThread(DisplayMap);
            });
        }

        void DisplayMap()
        {
            MainMap = new Map
            {
                IsShowingUser = true,
                MapType = MapType.Street
            };
            // Places the map in column 0, row 1 of MainGrid.
            MainGrid.Children.Add(MainMap, 0, 1);

            // CenterMap is not awaited. The pin subscription below may run before the location
            // arrives, and the location then overrides any centering on a pin.
            CenterMap();

            // WhenAnyValue emits the current Pins at once and again on each change. Null
            // collections are skipped.
            ViewModel.WhenAnyValue(x => x.Pins).Where(x => x != null).Subscribe(pins =>
            {
                bool first = true;
                // Clears the existing pins so that each emission replaces the map's pins instead
                // of adding to them.
                MainMap.Pins.Clear();
                foreach (var pin in pins)
                {
                    MainMap.Pins.Add(pin);


                    if (first && !HasPosition)
                    {
                        var span = MapSpan.FromCenterAndRadius(pin.Position, Distance.FromKilometers(5));
                        MainMap.MoveToRegion(span);
                        HasPosition = true;
                    }
                    first = true;
                }
            });

        }
    }
}
