/*
 * A popup page that declares bindable properties for route information, an error message, a
 * current-location label, a technician id, a date and a busy flag. It also builds a list-item
 * template in which each address is shown as an underlined link. Tapping a link runs the page's
 * GoToStep2Command, passing that item's location.
 */
using Rg.Plugins.Popup.Pages;
using System;
using DorvoLio.Services.Notification;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using DorvoLio.Services;
using LORRERA.Services;
using LORRERA.Services.WebService;
using LORRERA.Services.Camera;
using SkiaSharp.Views.Forms;
using SkiaSharp;
using DorvoLio.Services.WebService;
using LORRERA.Services.Globalization;
using DorvoLio.Components;
using Plugin.ExternalMaps;
using Plugin.ExternalMaps.Abstractions;
using DorvoLio.Pages;
using Xamvvm;
using Xamvvm.Presenter;
using Xamvvm.Navigation;

namespace LORRERA.Custom_Elements.Routing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RoutingModal : PopupPage
    {
        /// <summary>
        /// Bindable properties
        /// </summary>
        public readonly static BindableProperty GeneralInfoRouteProperty = BindableProperty.Create(nameof(GeneralInfoRoute), typeof(GeneralInfoRoute), typeof(RoutingModal), null, BindingMode.OneWay);
        public readonly static BindableProperty ErrorMessageProperty = BindableProperty.Create(nameof(ErrorMessage), typeof(string), typeof(RoutingModal), null, BindingMode.OneWay);
        public readonly static BindableProperty CurrentLocationLabelProperty = BindableProperty.Create(nameof(CurrentLocationLabel), typeof(string), typeof(RoutingModal), null, BindingMode.OneWay);
        public readonly static BindableProperty TechnicianIdProperty = BindableProperty.Create(nameof(TechnicianId), typeof(string), typeof(RoutingModal), null, BindingMode.OneWay);
        public readonly static BindableProperty DateProperty = BindableProperty.Create(nameof(Date), typeof(DateTime), typeof(RoutingModal), null, BindingMode.OneWay);
        public readonly static BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(RoutingModal), null, BindingMode.OneWay);

        public RoutingModal()
        {
            // Loads the page's XAML, which the XamlCompilation attribute compiles at build time;
            // the named elements are available only after this call.
            InitializeComponent();
        }

        private DataTemplate CreateAddressItemTemplate()
        {
            // The factory runs once for each item the template is applied to, so every item gets
            // its own label and tap recognizer.
            return new DataTemplate(() =>
            {
                var addressLabel = new Label
                {
                    FontSize = 14,
                    TextColor = Color.FromHex("#0000EE"),
                    TextDecorations = TextDecorations.Underline,
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };
                // The path is resolved against the item's binding context, so each item needs a
                // full_address property.
                addressLabel.SetBinding(Label.TextProperty, "full_address");

                var tapGesture = new TapGestureRecognizer();
                // Inside the lambda, this is the RoutingModal, so the command comes from the page,
                // not from the list item.
                tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("GoToStep2Command", source: this));
                // With no source given, the parameter binds to the tapped item's location
                // property.
                tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, "location");
                addressLabel.GestureRecognizers.Add(tapGesture);

                return addressLabel;
            });
        }
    }
}
