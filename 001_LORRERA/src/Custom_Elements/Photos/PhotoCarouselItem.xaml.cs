/*
 * Shows one photo entry in a carousel: the bindable Item holds the FotoAgendamento, and a
 * ReactiveUI command opens a PhotosSchedulePopup for that item.
 */
using System;
using System.Windows.Input;
using Rg.Plugins.Popup.Services;
using static LORRERA.Services.Responses.VisitaPrestador;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.Custom_Elements.Photos
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotoCarouselItem : ContentView
    {
        // Item property to bind in the XAML
        public static readonly BindableProperty ItemProperty = BindableProperty.Create(
            propertyName: "Item",
            returnType: typeof(FotoAgendamento),
            declaringType: typeof(PhotoCarouselItem),
            defaultValue: default(FotoAgendamento),
            defaultBindingMode: BindingMode.OneWay);
        
        public PhotoCarouselItem()
        {
            // Created before InitializeComponent because OpenPopupCommand raises no change
            // notification, so XAML bindings evaluated during initialization would otherwise see
            // no command.
            OpenPopupCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
            {
                await PopupNavigation.Instance.PushAsync(new PhotosSchedulePopup()
                {
                    Item = Item
                });
            });
            InitializeComponent();
        }
        public ICommand OpenPopupCommand { get; set; }

        public FotoAgendamento Item
        {
            get => (FotoAgendamento)GetValue(ItemProperty);
            set => SetValue(ItemProperty, value);
        }
    }
}
