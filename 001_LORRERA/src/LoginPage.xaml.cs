/*
 * Runs the login screen. The password field and IsBusy feed a reactive command that is enabled
 * only when the password is not blank and no login is running. Running it calls the login service
 * behind a loading modal. A response with MessageCode 1 stores the user in AppData, saves or wipes
 * the credentials, and navigates by the returned profile. Other responses set Status or show an
 * alert. IsBusy stays true after a success so the command stays disabled while navigation runs.
 */
using System;
using System.Reactive.Linq;
using Xamarin.Forms;
using System.Windows.Input;
using ReactiveUI;
using System.Linq.Expressions;
using Plugin.Settings;
using SignaturePad.Forms;
using ReactiveUI.XamForms;
using DorvoLio.Utils;
using LORRERA.Services;
using LORRERA.ZalmeDex.PageModels;
using LORRERA.ZalmeDex.Pages;
using Xamvvm;

namespace LORRERA
{
    public class LoginPageModel : LORRERAPageModel
    {

        private string _cpf;
        public string CPF
        {
            get { return _cpf; }
            set { this.RaiseAndSetIfChanged(ref _cpf, value); }
        }

        private string _password;
        public string Password
        {
            get { return _password; }
            set { this.RaiseAndSetIfChanged(ref _password, value); }
        }

        private string _status = " ";
        /// <summary>
        /// Only this class sets the message, and the setter turns null into the single space too,
        /// so bindings never see an empty or null Status.
        /// </summary>
        public string Status
        {
            get { return _status; }
            private set
            {
                if (string.IsNullOrEmpty(value))
                {
                    value = " "; // forçar ocupar espaço caso seja empty
                }
                this.RaiseAndSetIfChanged(ref _status, value);
            }
        }

        /// <summary>
        /// Defaults to true, so the credentials are stored after a successful login unless the user
        /// turns this off.
        /// </summary>
        private bool _savePassword = true;
        public bool SavePassword
        {
            get { return _savePassword; }
            set { this.RaiseAndSetIfChanged(ref _savePassword, value); }
        }

        private ICommand _tryLoginCommand;
        public ICommand TryLoginCommand
        {
            get
            {
                return _tryLoginCommand;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _tryLoginCommand, value);
            }
        }

        private ICommand _forgotPasswordCommand;
        public ICommand ForgotPasswordCommand
        {
            get
            {
                return _forgotPasswordCommand;
            }
            private set
            {
                this.RaiseAndSetIfChanged(ref _forgotPasswordCommand, value);
            }
        }

        private bool _useNextVersion;
        /// <summary>
        /// TryLogin overwrites this from the returned profile on every successful login, so a value
        /// set by ToggleNextVersionCommand before that does not survive it.
        /// </summary>
        public bool UseNextVersion
        {
            get { return _useNextVersion; }
            set { this.RaiseAndSetIfChanged(ref _useNextVersion, value); }
        }

        public ICommand ToggleNextVersionCommand { get; }

        public LoginPageModel() : base()
        {
            TabBarVisible = false;
            QuickBarVisible = false;
            HasMenuButton = false;
            HasBackButton = true;

            PageTitle = "Login";

            // Only the password is checked here: the CPF plays no part in enabling the command.
            var isPasswordValid = this.WhenAnyValue(x => x.Password).Select(x => !string.IsNullOrWhiteSpace(x));

            // WhenAnyValue emits the current value at once, so both inputs have a value and the
            // command's state is set from the start. For example, IsBusy false and Password "abc"
            // give true, and IsBusy true gives false.
            var isValid = this.WhenAnyValue(x => x.IsBusy).Select(x => !x).CombineLatest(isPasswordValid, (a, b) => a && b);

            TryLoginCommand = ReactiveCommand.Create(TryLogin, isValid);
            ForgotPasswordCommand = new Command(ForgotPassword);
            ToggleNextVersionCommand = new Command(ToggleNextVersion);

            this.WhenAnyValue(x => x.Password).SubscribeOn(RxApp.MainThreadScheduler).Subscribe(password => {
                Status = " "; //clear out anny error message
            });
        }

        void ToggleNextVersion() => UseNextVersion = !UseNextVersion;

        private async void TryLogin()
        {
            // Set only on success, so the finally block leaves IsBusy true only in that case.
            var autenticado = false;
            this.IsBusy = true;
            this.Status = "Autenticando…";
            try
            {
                // The CPF is sent without its formatting. If the result is null, the MessageCode
                // test fails and the result.Message read throws, which the catch turns into "Erro
                // do servidor.".
                var result = await this.ShowLoadingModal<TecnicoResponse>(async () => await Service.LoginTecnico(CPF.RemoveFormatting(), Password));

                if (result?.MessageCode == 1)
                {
                    autenticado = true;
                    this.Status = "Autenticado!";

                    // A profile id of "3" selects the incident flow instead of the home page.
                    UseNextVersion = result.TECNICO.ID_PERFIL_TECNICO == "3";

                    // Credentials are kept only when SavePassword is set and the incident flow is
                    // not used. Otherwise they are blanked so an earlier save does not remain.
                    if (SavePassword && !UseNextVersion)
                    {
                        Settings.Login = CPF.RemoveFormatting();
                        Settings.Password = Password;
                    }
                    else
                    {
                        Settings.Login = string.Empty;
                        Settings.Password = string.Empty;
                    }
                    // Setting the current user and navigating are queued to the main thread.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        AppData.CurrentUser = result.TECNICO;
                        if (UseNextVersion)
                        {
                            var model = new IncidentPageModel
                            {
                                CurrentUser = result.TECNICO,
                            };
                            await ShowLoadingModal(async () =>
                            {
                                var page = this.GetPageAsNewInstance(model);
                                // Both fields are cleared before the push, so going back shows an
                                // empty form.
                                Password = Status = "";
                                await this.PushPageAsync(page);
                            });
                        }
                        else
                        {
                            await ShowLoadingModal(async () =>
                            {
                                // The home page becomes the new root first, and then the user's
                                // photo is cached.
                                await this.SetNewRootAndResetAsync<CustomHomePageModel>();
                                await CacheManager.CacheUserPhoto(this.AppData.CurrentUser);
                            });
                        }
                    });
                }
                else if (result.Message == "ERRO Senha invalida")
                    this.Status = "Login/Senha inválidos.";
                else
                {
                    // The server message is shown in an alert and then kept in Status.
                    await (this.GetCurrentPage() as ContentPage).DisplayAlert("Erro", result.Message, "OK");
                    this.Status = result.Message;
                }
            }
            catch (Exception)
            {
                this.Status = "Erro do servidor.";
            }
            finally
            {
                if (!autenticado)
                {
                    this.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// When the proxied server is offline, this only shows a warning and does not navigate.
        /// </summary>
        private async void ForgotPassword()
        {
            if (Service.IsProxiedServerOffline)
            {
                await (this.GetCurrentPage() as ContentPage).DisplayAlert("Aviso", ServerOfflineMessage, "OK");
                return;
            }

            // The callback sets up the new model before it is shown, and the SMS is requested as
            // soon as the recovery page opens.
            await this.Push<PasswordRecoveryPageModel>((PasswordRecoveryPageModel vm) =>
            {
                vm.CPF = CPF.RemoveFormatting();
                vm.ResendSMSCommand.Execute(null);
            });
        }
    }
}
