/*
 * Login page code-behind that links the view model to a tap-driven fake checkbox and a
 * forgot-password link. Assigning ViewModel subscribes the checkbox image to SavePassword. Tapping
 * the checkbox flips SavePassword. Tapping the link asks for confirmation before running
 * ForgotPasswordCommand.
 */
using System;
using System.Reactive.Linq;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;
using DorvoLio.Utils;
using Element = Xamarin.Forms.Element;
using Page = Xamarin.Forms.Page;

namespace LORRERA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage, IBasePage<LoginPageModel>, IViewFor<LoginPageModel>
    {
        private LoginPageModel _ViewModel;
        public LoginPageModel ViewModel
        {
            get => _ViewModel;
            set
            {
                // The field is set before ConfigureObservables because that method reads
                // ViewModel.
                _ViewModel = value;
                ConfigureObservables();
            }
        }

        /// <summary>
        /// This explicit IViewFor property is its own auto-property and is not linked to
        /// _ViewModel.
        /// </summary>
        object IViewFor.ViewModel { get; set; }

        public LoginPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();

            LabelForgotPassword.AddCommand(new Command(ConfirmPasswordRecoveryProcess));
            FakeCheckbox.AddCommand(new Command(() =>
            {
                // Taps can arrive before a view model is assigned, so they are ignored until then.
                if (ViewModel != null)
                {
                    ViewModel.SavePassword = !ViewModel.SavePassword;
                }
            }));
        }

        private void ConfigureObservables()
        {
            // WhenAnyValue emits the current value at once, so the icon is correct right away;
            // true shows "ic_check_box_selected".
            ViewModel.WhenAnyValue(x => x.SavePassword).Select(x => x ? "ic_check_box_selected" : "ic_check_box_outline")
                .Subscribe(value =>
                {
                    FakeImage.Source = value;
                });
        }

        private async void ConfirmPasswordRecoveryProcess()
        {
            // DisplayAlert returns true only when the "OK" accept button is chosen.
            if (await DisplayAlert(
                  "Esqueci a senha",
                  "Deseja iniciar o processo de recuperação de senha? Um SMS será enviado ao número cadastrado a esse CPF.",
                  "OK",
                  "Cancelar"))
            {
                if (ViewModel != null)
                {
                    ViewModel.ForgotPasswordCommand.Execute(null);
                }
            }
        }
    }
}
