/*
 * Captures a customer signature on a full-size signature pad shown in landscape. On submit, a
 * drawn signature is rendered as a PNG, Base64-encoded and passed to the view model's DoneCommand.
 * The hardware back button runs the view model's GoBackCommand instead of the default navigation.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.XamForms;
using SignaturePad.Forms;
using LORRERA.API;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;

namespace LORRERA
{
    public static class StreamExtensions
    {
        public static byte[] ToByteArray(this Stream stream)
        {
            // Rewinds first so the whole stream is copied, which needs a seekable stream with a
            // known Length.
            stream.Position = 0;
            byte[] buffer = new byte[stream.Length];
            int totalBytesCopied = 0;
            // Read may return fewer bytes than asked for, so the loop keeps reading from the
            // running offset until Length bytes are filled.
            while (totalBytesCopied < stream.Length)
                totalBytesCopied += stream.Read(buffer, totalBytesCopied, Convert.ToInt32(stream.Length) - totalBytesCopied);
            return buffer;
        }
    }
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignaturePage : ReactiveContentPage<SignaturePageModel>, IBasePage<SignaturePageModel>
    {
        SignaturePadView pad;
        public SignaturePage()
        {
            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            pad = new SignaturePadView
            {
                StrokeWidth = 3,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                CaptionText = "Assine aqui",
                ClearText = "Limpar",
            };
            // Proportional bounds 0,0,1,1 with all flags set make the pad fill the layout.
            MainContent.Children.Add(pad, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            DependencyService.Get<IOrientationHandler>().ForceLandscape();

            SubmitButton.Command = ReactiveCommand.CreateFromTask<Unit, Unit>(async u =>
            {
                if (!pad.IsBlank)
                {
                    // The button is disabled before the image is rendered, so further taps cannot
                    // start another submission.
                    SubmitButton.IsEnabled = false;
                    var x = Convert.ToBase64String((await pad.GetImageStreamAsync(SignatureImageFormat.Png, Color.Black, Color.White, true, true)).ToByteArray());
                    ViewModel.DoneCommand.Execute(x);
                    return u;
                }
                await DisplayAlert("LORRERA", "Incluir assinatura do cliente.", "ok");
                return u;
            });
        }

        protected override bool OnBackButtonPressed()
        {
            ViewModel.GoBackCommand.Execute(null);
            // Returning true cancels the platform's default back handling.
            return true;
        }
    }
}
