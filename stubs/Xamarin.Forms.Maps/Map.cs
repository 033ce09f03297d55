// Stand-in for Xamarin.Forms.Maps' Map (not served here). Nothing is drawn: the map keeps its pins and the
// region it was last moved to. MoveToRegion sets VisibleRegion at once (on a device the renderer reports it
// back) and raises PropertyChanged for it, which RoutingModal's WhenAnyValue(x => x.VisibleRegion) observes.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Xamarin.Forms.Maps
{
    public enum MapType { Street, Satellite, Hybrid }

    public class Map : View
    {
        public static readonly BindableProperty IsShowingUserProperty =
            BindableProperty.Create(nameof(IsShowingUser), typeof(bool), typeof(Map), false);
        public static readonly BindableProperty MapTypeProperty =
            BindableProperty.Create(nameof(MapType), typeof(MapType), typeof(Map), MapType.Street);

        MapSpan visibleRegion;

        public bool IsShowingUser { get => (bool)GetValue(IsShowingUserProperty); set => SetValue(IsShowingUserProperty, value); }
        public MapType MapType { get => (MapType)GetValue(MapTypeProperty); set => SetValue(MapTypeProperty, value); }

        public IList<Pin> Pins { get; } = new ObservableCollection<Pin>();

        public MapSpan VisibleRegion
        {
            get => visibleRegion;
            private set
            {
                if (Equals(visibleRegion, value)) return;
                OnPropertyChanging();
                visibleRegion = value;
                OnPropertyChanged();
            }
        }

        public void MoveToRegion(MapSpan mapSpan) => VisibleRegion = mapSpan;
    }
}
