/*
 * View model for confirming a registration with an SMS token. ValidateSMS sends the CPF, with its
 * formatting removed, and the typed token to Service.ValidaSMS. It turns the reply into SMSStatus
 * text and sets IsValidationComplete on message code 1. ResendSMS asks the service to send a new
 * SMS for the same CPF, and ValidationCompleteCommand moves on to CheckLoginPageModel. CPF must be
 * set before either service command runs, since both read it.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.XamForms;
using Rg.Plugins.Popup.Pages;
using DorvoLio.Utils;
using LORRERA.Services;
using Xamarin.Forms;

namespace LORRERA
{
    public class FirstAccessPageModel : LORRERAPageModel
    {
        #region Properties

        private string _CPF;
        public string CPF
        {
            get => _CPF;
            set => this.RaiseAndSetIfChanged(ref _CPF, value);
        }

        private string _SMSConfirmation;
        public string SMSConfirmation
        {
            get => _SMSConfirmation;
            set => this.RaiseAndSetIfChanged(ref _SMSConfirmation, value);
        }

        public string SMSStatus
        {
            get => _SMSStatus;
            private set => this.RaiseAndSetIfChanged(ref _SMSStatus, value);
        }

        /// <summary>
        /// Starts as a single space, the same value ValidateSMS writes before it shows a new
        /// result.
        /// </summary>
        private string _SMSStatus = " ";

        private bool _IsValidationComplete;
        public bool IsValidationComplete
        {
            get => _IsValidationComplete;
            private set => this.RaiseAndSetIfChanged(ref _IsValidationComplete, value);
        }

        private ICommand _ValidateSMSCommand;
        public ICommand ValidateSMSCommand
        {
            get => _ValidateSMSCommand;
            private set => this.RaiseAndSetIfChanged(ref _ValidateSMSCommand, value);
        }

        private ICommand _ResendSMSCommand;
        public ICommand ResendSMSCommand
        {
            get => _ResendSMSCommand;
            private set => this.RaiseAndSetIfChanged(ref _ResendSMSCommand, value);
        }

        private ICommand _ValidationCompleteCommand;
        public ICommand ValidationCompleteCommand
        {
            get => _ValidationCompleteCommand;
            private set => this.RaiseAndSetIfChanged(ref _ValidationCompleteCommand, value);
        }

        #endregion

        public FirstAccessPageModel()
        {
            HasMenuButton = false;
            HasBackButton = true;
            PageTitle = "Confirmação de Cadastro";


            ResendSMSCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(ResendSMS);

            // The command is enabled only while SMSConfirmation holds non-whitespace text, and it
            // is re-checked each time that property changes.
            ValidateSMSCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(ValidateSMS,
                this.WhenAnyValue(x => x.SMSConfirmation).Select(x => !string.IsNullOrWhiteSpace(x)));

            ValidationCompleteCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(ValidationComplete);
        }

        private async Task<Unit> ResendSMS(Unit a)
        {
            await Service.SolicitaSMS(Utils.RemoveFormatting(CPF));

            return Unit.Default;
        }

        private const int WRONGTOKENCODE = 996;
        private const int BACKBUTTONPRESSED = -1321;

        private async Task<Unit> ValidateSMS(Unit a)
        {
            SMSStatus = "Validando…";
            IsBusy = true;

            var cpfWithoutFormatting = Utils.RemoveFormatting(CPF);

            BasicResponse response = await Service.ValidaSMS(cpfWithoutFormatting, SMSConfirmation);
            BasicResponse finalResponse = response;

            // The status changes are queued to the main thread and this call returns at once, so
            // IsBusy can be cleared before the new status text appears.
            Device.BeginInvokeOnMainThread(() =>
            {
                SMSStatus = " ";

                if (finalResponse.MessageCode == 1)
                {
                    SMSStatus = "Validação concluída";
                    IsValidationComplete = true;
                }

                // A code of 996 always shows "Token incorreto.", whatever the Message is. A code
                // of 1 first shows the success text, but a non-empty Message then replaces it; for
                // example, code 1 with Message "OK" ends as "OK", with IsValidationComplete still
                // true.
                if (finalResponse.MessageCode == WRONGTOKENCODE)
                    SMSStatus = "Token incorreto.";
                else if (!string.IsNullOrWhiteSpace(finalResponse.Message))
                    SMSStatus = finalResponse.Message;
            });

            IsBusy = false;

            return Unit.Default;
        }

        private async Task<Unit> ValidationComplete(Unit a)
        {
            // Opens the login check page once the user confirms the validation step.
            await Push<CheckLoginPageModel>();

            return Unit.Default;
        }
    }
}
