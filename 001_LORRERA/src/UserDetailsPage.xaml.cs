/*
 * Runs a Xamarin.Forms page where the user fills in their details and picks a profile photo. The
 * constructor hides the navigation bar, builds the warning text and wires the photo button to
 * PickImage. Setting ViewModel subscribes to non-empty server messages, which are shown as alerts.
 * If the current user has a stored photo URL, it is loaded without caching. Picking a photo
 * resizes the file, stores its Base64 in the view model and shows the local file.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ImageCircle.Forms.Plugin.Abstractions;
using ReactiveUI;
using ReactiveUI.XamForms;
using DorvoLio.Base64Utils;
using DorvoLio.ImageUtils;
using LORRERA.Helpers;
using LORRERA.Services.Responses;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;

namespace LORRERA {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [DisableCache]
    public partial class UserDetailsPage : ContentPage, IBasePage<UserDetailsPageModel>, IViewFor<UserDetailsPageModel> {
        UserDetailsPageModel _ViewModel;

        public UserDetailsPage ()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent ();
            // ReactiveCommand keeps CanExecute false while PickImage runs, so the button can't
            // start a second pick during one.
            this.PickPhotoButton.Command = ReactiveCommand.CreateFromTask<Unit, Unit>(PickImage);

            FormattedString fs = new FormattedString();
            fs.Spans.Add(new Span {  Text = "Preencha seus dados para ter acesso ao aplicativo.\n", FontSize = 14, ForegroundColor = Color.Black });
            fs.Spans.Add(new Span { Text = "ATENÇÃO: ", FontSize = 14, ForegroundColor = Color.Red, FontAttributes = FontAttributes.Bold });
            fs.Spans.Add(new Span { Text = "todos os campos são obrigatórios", FontSize = 14, ForegroundColor = Color.Black  });
            WarningLabel.FormattedText = fs;
        }

        public UserDetailsPageModel ViewModel {
            get => _ViewModel;
            set {
                _ViewModel = value;

                this.ViewModel
                    .WhenAnyValue(x => x.ServerMessage)
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Subscribe(DisplayMessage);

                // The stored photo URL is applied only when there is a current user with a
                // non-empty URL; otherwise the image source is left as it was.
                if (ViewModel.AppData.CurrentUser != null && !string.IsNullOrEmpty(ViewModel.AppData.CurrentUser.PERFIL_BUCKET_AWS))
                {
                    PrestadorTecnico user = ViewModel.AppData.CurrentUser;
                    this.ImagePicture.Source = new UriImageSource
                    {
                        CachingEnabled = false,
                        Uri = new Uri(user.PERFIL_BUCKET_AWS),
                    };
                    
                }
                
            }
        }

        /// <summary>
        /// This is its own auto-property, separate from _ViewModel, so setting it through IViewFor
        /// adds no subscription and loads no photo.
        /// </summary>
        object IViewFor.ViewModel { get; set; }

        void DisplayMessage(string message)
        {
            Device.BeginInvokeOnMainThread(() => {
                // Resetting to null lets the same text raise an alert again later, since
                // WhenAnyValue only emits on change; the Where filter drops the null.
                this.ViewModel.ServerMessage = null;
                DisplayAlert(ViewModel.PageTitle, message, "OK");
            });
        }

        async Task<Unit> PickImage(Unit a)
        {
            string file = await LorreraMediaPicker.GetPhotoAsync();
            if (file == null) return Unit.Default;

            // Resize to control image size
            DependencyService.Get<IResizer>().ResizeImageToFit(file, 640, 640);

            IBase64Converter base64 = DependencyService.Get<IBase64Converter>();

            ViewModel.PhotoBase64 = base64.ToBase64(file);
            ImagePicture.Source = file;

            return Unit.Default;
        }
    }
}
