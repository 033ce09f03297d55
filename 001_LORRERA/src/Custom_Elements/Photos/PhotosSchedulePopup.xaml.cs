using static LORRERA.Services.Responses.VisitaPrestador;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.Custom_Elements.Photos
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotosSchedulePopup : Rg.Plugins.Popup.Pages.PopupPage
    {
        /// <summary>
        /// Bindable so the XAML can reach it through x:Reference this; the state layout picks the
        /// image or video view from Item.TIPO, and only the keys "imagem" and "video" have a view.
        /// </summary>
        public static readonly BindableProperty ItemProperty = BindableProperty.Create(nameof(Item),
            typeof(FotoAgendamento), typeof(PhotosSchedulePopup), null, BindingMode.OneWay);

        public FotoAgendamento Item { get => (FotoAgendamento)GetValue(ItemProperty); set => SetValue(ItemProperty, value); }
        public System.Windows.Input.ICommand ShareCommand { set; get; }
        public System.Windows.Input.ICommand CloseCommand { set; get; }
        public PhotosSchedulePopup()
        {
            this.ShareCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
            {
                ShareTextRequest request = new ShareTextRequest();
                request.Title = "Download";
                // Item must be set before the command runs, or reading PUBLIC_URL throws inside
                // the command.
                request.Uri = this.Item.PUBLIC_URL;

                await Share.RequestAsync(request);
            });
            this.CloseCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
            {
                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
            });
            // The commands are assigned before InitializeComponent so the XAML bindings find them
            // already set.
            InitializeComponent();
            
        }

    }
}
