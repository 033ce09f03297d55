/*
 * Shows or hides this layout from two bound inputs: the visit's scheduled-image count and the
 * offline flag. The three bindable properties take values from the parent page through one-way
 * bindings. The constructor watches the count and the flag and sends each pair to ele, which sets
 * IsVisible from them.
 */
using Splat;
using System;
using System.Windows;
using System.Windows.Input;
using System.Reactive.Linq;
using Xamarin.Forms;
using LORRERA.Services.Responses;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Concurrency;
using Plugin.Geolocator;

namespace LORRERA.Custom_Elements.Photos
{
    public partial class PhotosScheduleComponent : StackLayout
    {
        public static readonly BindableProperty OpenModalProperty =
            BindableProperty.Create(nameof(OpenModal), typeof(System.Windows.Input.ICommand), typeof(PhotosScheduleComponent), default(System.Windows.Input.ICommand), BindingMode.OneWay);

        /// <summary>
        /// Visit whose QTD_IMAGENS_AGENDAMENTO count drives this component's visibility.
        /// </summary>
        public static readonly BindableProperty VisitaProperty =
            BindableProperty.Create(nameof(Visita), typeof(VisitaPrestador), typeof(PhotosScheduleComponent), default(VisitaPrestador), BindingMode.OneWay);

        public static readonly BindableProperty OffLineProperty =
            BindableProperty.Create(nameof(OffLine), typeof(bool), typeof(PhotosScheduleComponent), default(bool), BindingMode.OneWay);


        public ICommand OpenModal
        {
            get { return (ICommand)base.GetValue(OpenModalProperty); }
            set { base.SetValue(OpenModalProperty, value); }
        }

        public VisitaPrestador Visita
        {
            get { return (VisitaPrestador)base.GetValue(VisitaProperty); }
            set { base.SetValue(VisitaProperty, value); }
        }

        public bool OffLine
        {
            get { return (bool)base.GetValue(OffLineProperty); }
            set { base.SetValue(OffLineProperty, value); }
        }

        public PhotosScheduleComponent()
        {
            InitializeComponent();

            // Emits a pair whenever either the visit's image count or OffLine changes, so
            // visibility is recomputed from both values together.
            this.WhenAnyValue(x => x.Visita.QTD_IMAGENS_AGENDAMENTO, x => x.OffLine)
                .Subscribe(x => ele(x.ToTuple()));
        }

        private void ele(Tuple<int, bool> x)
        {
            // The layout is visible only when both hold: count 3 with OffLine true shows it, while
            // count 0 or OffLine false hides it.
            this.IsVisible = x.Item1 > 0 && x.Item2;
        }
    }
}
