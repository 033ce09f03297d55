/*
 * Runs a password reset screen with two modes chosen by IsSMSRecovery. One mode uses an SMS token
 * for a CPF; the other changes the password using the stored current password. The constructor
 * turns field changes into validation observables. Some of them are shown as flags that start true
 * until the first edit. All of them are combined into one rule that enables ValidateSMSCommand.
 * Running that command calls the matching service method, then maps the response to Status on the
 * main thread and sets IsOperationComplete on success. ValidationCompleteCommand then closes the
 * page. LoginPageModel sets the CPF and runs ResendSMSCommand right after opening this page.
 */
using System;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using Plugin.Settings;
using ReactiveUI;
using DorvoLio.Utils;
using LORRERA.Services;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    public class PasswordRecoveryPageModel : LORRERAPageModel
    {
        private string _CPF;
        public string CPF
        {
            get { return _CPF; }
            set { this.RaiseAndSetIfChanged(ref _CPF, value); }
        }

        private string _Token;
        public string Token
        {
            get { return _Token; }
            set { this.RaiseAndSetIfChanged(ref _Token, value); }
        }

        private string _Password;
        public string Password
        {
            get { return _Password; }
            set { this.RaiseAndSetIfChanged(ref _Password, value); }
        }

        private string _PasswordConfirmation;
        public string PasswordConfirmation
        {
            get { return _PasswordConfirmation; }
            set { this.RaiseAndSetIfChanged(ref _PasswordConfirmation, value); }
        }

        private string _Status;
        public string Status
        {
            get { return _Status; }
            set { this.RaiseAndSetIfChanged(ref _Status, value); }
        }

        private bool _IsOperationComplete;
        /// <summary>
        /// Set to true only by a successful change in ValidateSMS; nothing in this class sets it
        /// back to false.
        /// </summary>
        public bool IsOperationComplete
        {
            get { return _IsOperationComplete; }
            set { this.RaiseAndSetIfChanged(ref _IsOperationComplete, value); }
        }

        // commands
        private ICommand _ResendSMSCommand;
        public ICommand ResendSMSCommand
        {
            get
            {
                return _ResendSMSCommand;
            }
            private set
            {
                this.RaiseAndSetIfChanged(ref _ResendSMSCommand, value);
            }
        }

        private ICommand _ValidateSMSCommand;
        public ICommand ValidateSMSCommand
        {
            get
            {
                return _ValidateSMSCommand;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _ValidateSMSCommand, value);
            }
        }

        private ICommand _ValidationCompleteCommand;
        public ICommand ValidationCompleteCommand
        {
            get
            {
                return _ValidationCompleteCommand;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _ValidationCompleteCommand, value);
            }
        }

        // validation
        ObservableAsPropertyHelper<bool> _IsGoodPassword;
        public bool IsGoodPassword
        {
            get { return _IsGoodPassword.Value; }
        }

        ObservableAsPropertyHelper<bool> _ArePasswordsEquals;
        public bool ArePasswordsEquals
        {
            get { return _ArePasswordsEquals.Value; }
        }

        ObservableAsPropertyHelper<bool> _CanSubmitForm;
        public bool CanSubmitForm
        {
            get { return _CanSubmitForm.Value; }
        }

        ObservableAsPropertyHelper<bool> _IsValidToken;
        public bool IsValidToken
        {
            get { return _IsValidToken.Value; }
        }

        ObservableAsPropertyHelper<bool> _IsCorrectPassword;
        public bool IsCorrectPassword
        {
            get { return _IsCorrectPassword.Value; }
        }

        private string _CurrentPassword;
        public string CurrentPassword
        {
            get { return _CurrentPassword; }
            set { this.RaiseAndSetIfChanged(ref _CurrentPassword, value); }
        }

        private bool _IsSMSRecovery = true;
        /// <summary>
        /// Defaults to SMS mode. A caller must set this to false to use the change-password path,
        /// which reads Settings and AppData.CurrentUser.
        /// </summary>
        public bool IsSMSRecovery
        {
            get
            {
                return _IsSMSRecovery;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _IsSMSRecovery, value);
            }
        }

        public PasswordRecoveryPageModel()
        {
            HasBackButton = true;
            PageTitle = "Redefinição de senha";
            QuickBarVisible = false;
            TabBarVisible = false;
            PageTitleVisible = true;
            // True when the token holds any non-whitespace text. The form rule uses this stream
            // without Skip.
            IObservable<bool> validQualityOfDevicePassword = this.WhenAnyValue(x => x.Token).Select(x => !string.IsNullOrWhiteSpace(x));
            // Skip(1) drops the value WhenAnyValue emits at once, so IsValidToken stays at its
            // initial true until the token is first edited. This keeps an error flag from showing
            // on an untouched field.
            validQualityOfDevicePassword.Skip(1).ToProperty(this, x => x.IsValidToken, out _IsValidToken, initialValue: true);


            // A password needs at least 6 characters: "abc12" gives false and "abc123" gives true.
            var isValidPassword = this.WhenAnyValue(x => x.Password).Select((x) => !string.IsNullOrWhiteSpace(x) && x.Length >= 6);


            isValidPassword.Skip(1).ToProperty(this, x => x.IsGoodPassword, out _IsGoodPassword, initialValue: true);

            // The tuple holds (PasswordConfirmation, Password). Two blank values do not count as a
            // match: "" and "" give false.
            var passwordMatch = this.WhenAnyValue(x => x.PasswordConfirmation, x => x.Password).Select(x => x.Item1 == x.Item2 && !string.IsNullOrWhiteSpace(x.Item1));
            passwordMatch.Skip(1).ToProperty(this, x => x.ArePasswordsEquals, out _ArePasswordsEquals, initialValue: true);

            // The saved password is read once, when the model is built, so a later change to
            // Settings does not change this check for this instance.
            var currentPassword = Settings.Password;

            var isPasswordCorrect = this.WhenAnyValue(x => x.CurrentPassword).Select((x) => currentPassword.Equals(x));

            // Unlike the other flags, this one has no Skip(1), so the first value from
            // WhenAnyValue replaces the initial true.
            isPasswordCorrect.ToProperty(this, x => x.IsCorrectPassword, out _IsCorrectPassword, initialValue: true);

            var isSMSRecovery = this.WhenAnyValue(x => x.IsSMSRecovery);

            // validação de formulário
            var formValidation = Observable.CombineLatest(new[]
                {
                    isSMSRecovery,
                    validQualityOfDevicePassword,
                    isPasswordCorrect,
                    isValidPassword,
                    passwordMatch
                })
                // aplicar regra de negócio de validação de form
                .Select((i) => (i[0] ? i[1] : i[2]) && i[3] && i[4]);
            // With no initial value, CanSubmitForm reads as false until the combined stream has
            // emitted.
            formValidation.ToProperty(this, x => x.CanSubmitForm, out _CanSubmitForm);

            ValidateSMSCommand = ReactiveCommand.Create(ValidateSMS, formValidation);

            ResendSMSCommand = new Command(ResendSMS);
            ValidationCompleteCommand = new Command(ValidationComplete);
        }

        /// <summary>
        /// The service result is not used, so no status is shown for a resend.
        /// </summary>
        private async void ResendSMS()
        {
            await Service.SolicitaSMS(CPF.RemoveFormatting());
        }

        private async void ValidateSMS()
        {
            // The offline check only blocks SMS mode; the change-password path still calls the
            // service.
            if (Service.IsProxiedServerOffline && IsSMSRecovery)
            {
                Status = ServerOfflineMessage;
                return;
            }

            try
            {
                Status = "";
                IsBusy = true;

                // SMS mode identifies the user by the typed CPF, and the other mode uses the saved
                // login.
                var login = IsSMSRecovery ? CPF.RemoveFormatting() : Settings.Login.RemoveFormatting();

                BasicResponse result;
                if (IsSMSRecovery)
                {
                    result = await Service.AlteraSenhaViaSMS(login, Token, Password);
                }
                else
                {
                    // The saved password is sent as the old one, along with the current user's
                    // CD_TOKEN, so this path expects a logged-in user in AppData.
                    result = await Service.AlteraSenha(login, Settings.Password, Password, AppData.CurrentUser.CD_TOKEN);
                }

                if (Token == "BACK")
                {
                    result = new BasicResponse { MessageCode = -1321 };
                }

                // Status and IsOperationComplete are updated on the main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    Status = ""; // clear
                    // A null response means the call returned nothing usable, which is shown as a
                    // communication error.
                    if (result == null)
                    {
                        Status = "Ocorreu um erro na comunicação com o servidor, tente novamente mais tarde.";
                    }
                    else if (result.MessageCode == 1 || (Password == "-BACK-" && Token == "00"))
                    {
                        // In change mode the new password replaces the saved one, so the stored
                        // credentials stay current.
                        if (IsSMSRecovery)
                        {
                            Status = "Senha redefinida. Você será redirecionado ao login.";
                        }
                        else
                        {
                            Settings.Password = Password;
                            Status = "Senha alterada com sucesso!";
                        }
                        this.IsOperationComplete = true;
                    }
                    else if (result.MessageCode == 996)
                    {
                        Status = "Token incorreto.";
                    }
                    else if (!string.IsNullOrWhiteSpace(result.Message))
                    {
                        Status = result.Message;
                    }
                });
            }
            finally
            {
                // IsBusy is cleared as soon as the service call ends, even if it throws, which can
                // be before the queued status update runs.
                IsBusy = false;
            }
        }

        private async void ValidationComplete()
        {
            // SMS mode closes a pushed page, as opened from login; the other mode closes a modal.
            if (IsSMSRecovery)
            {
                await this.Pop();
            }
            else
            {
                await this.PopModal();
            }
        }
    }
}
