/*
 * Password recovery page that, once its view model is assigned, reacts to model changes. Any
 * non-blank Status appears in an alert titled with the page title, and IsSMSRecovery switches both
 * the button label and the page title. After the alert closes, a finished operation runs
 * ValidationCompleteCommand on the main thread.
 */
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;
using System.Reactive.Linq;
using System;

namespace LORRERA
{
    [DisableCache]
    public partial class PasswordRecoveryPage : ContentPage, IBasePage<PasswordRecoveryPageModel>, IViewFor<PasswordRecoveryPageModel>
    {
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create(nameof(ViewModel), typeof(PasswordRecoveryPageModel), typeof(PasswordRecoveryPage),
                                    null, BindingMode.OneWay);

        public PasswordRecoveryPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            InitializeComponent();
        }

        public PasswordRecoveryPageModel ViewModel { get { return (PasswordRecoveryPageModel)GetValue(ViewModelProperty); } set
            {
                SetValue(ViewModelProperty, value);

                // Null or whitespace statuses are filtered out, so clearing Status never raises an
                // alert.
                ViewModel.WhenAnyValue(x => x.Status).Where(x => !string.IsNullOrWhiteSpace(x)).Subscribe(DisplayMessage);   

                this.ViewModel.WhenAnyValue(x => x.IsSMSRecovery).Subscribe(obj =>
                {
                    ButtonSubmit.Text = obj ? "ENVIAR" : "SALVAR";
                });
                this.ViewModel.WhenAnyValue(x => x.IsSMSRecovery).Subscribe(obj =>
                {
                    ViewModel.PageTitle = obj ? "Redefinição de senha" : "Alterar senha de acesso";
                });
            }}

        /// <summary>
        /// This non-generic property is a separate auto-property, so setting it neither stores into
        /// ViewModelProperty nor adds subscriptions.
        /// </summary>
        object IViewFor.ViewModel { get; set; }

        private async void DisplayMessage(string message)
        {
            // Awaiting the alert delays the completion check until the user taps OK.
            await DisplayAlert(ViewModel.PageTitle, message, "OK");

            if (ViewModel.IsOperationComplete)
            {
                Device.BeginInvokeOnMainThread(() => ViewModel.ValidationCompleteCommand.Execute(null));
            }
        }
    }
}
