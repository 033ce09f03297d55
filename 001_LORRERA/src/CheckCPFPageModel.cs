/*
 * Checks a CPF typed by the user against the server and opens the login, registration or
 * first-access page depending on the status returned. The CPF property feeds a validity stream.
 * That stream drives both the IsValidCPF display property and whether CheckCPFCommand can run,
 * which also requires IsBusy to be false. Running the command sets IsBusy around the server call,
 * so the button disables itself while a check is in flight. Empty navigator page models are also
 * declared here.
 */
using ReactiveUI;
using System;
using System.Reactive.Linq;
using System.Windows.Input;
using LORRERA.Services;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    using Utils = DorvoLio.Utils.Utils;

    public class CheckCPFPageModel : LORRERAPageModel
    {
        public CheckCPFPageModel()
        {
            // True only for a non-empty CPF that passes both Utils checks; WhenAnyValue emits the
            // current value at once and again on every change.
            var cpfValid = this.WhenAnyValue(x => x.CPF, x => !string.IsNullOrEmpty(x) && Utils.IsValidCPF(x) && Utils.IsCPF(x));
            // Skip(1) drops that first evaluation, so IsValidCPF stays false until the user edits;
            // Throttle publishes only after 0.15 s with no further change.
            cpfValid.Skip(1).Throttle(TimeSpan.FromSeconds(0.15)).ToProperty(this, x => x.IsValidCPF, out _IsValidCPF);
            // For example, a valid CPF while IsBusy is true yields false, so the command stays
            // disabled until the check finishes.
            IObservable<bool> btnValid = Observable.CombineLatest(
                cpfValid,
                this.WhenAnyValue(x => x.IsBusy, x => !x),
                (arg1, arg2) => arg1 && arg2
            );
            CheckCPFCommand = ReactiveCommand.Create(CheckCPF, btnValid, RxApp.MainThreadScheduler);
        }

        async void CheckCPF()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy = true;
            });

            try
            {
                // The server receives the unformatted value, while the pages pushed below get CPF
                // exactly as it was typed.
                var result = await Service.ConsultaTecnico(Utils.RemoveFormatting(CPF));
                // This callback is posted and not awaited, so the IsBusy reset below can run
                // before the navigation finishes.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    switch (result)
                    {
                        case WebService.StatusTecnico.Cadastrado:
                            await ShowLoadingModal(async () =>
                            {
                                await this.Push<LoginPageModel>(vm =>
                                {
                                    vm.CPF = CPF;
                                });
                            });
                            break;
                        case WebService.StatusTecnico.Inexistente:
                            await ShowLoadingModal(async () =>
                            {
                                await this.Push<UserDetailsPageModel>(vm =>
                                {
                                    vm.CPF = CPF;
                                    vm.IsUpdate = false;
                                });
                            });
                            break;
                        case WebService.StatusTecnico.AguardandoConfirmacao:
                            await ShowLoadingModal(async () =>
                            {
                                await this.Push<FirstAccessPageModel>(vm =>
                                {
                                    vm.CPF = CPF;
                                });
                            });
                            break;
                        // Any status other than the three handled leaves the user on this page
                        // with an explanatory message.
                        default:
                            ServerMessage = "O status retornado ainda é desconhecido pela equipe de desenvolvimento.";
                            break;
                    }

                });
            }
            catch (Exception)
            {
                ServerMessage = "Ocorreu um erro ao tentar acessar o servidor.";
            }

            // Reached on both the success and failure paths, which lets btnValid re-enable the
            // command.
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy = false;
            });
        }

        ICommand _CheckCPFCommand;
        public ICommand CheckCPFCommand
        {
            get { return _CheckCPFCommand; }
            private set { this.RaiseAndSetIfChanged(ref _CheckCPFCommand, value); }
        }

        string _CPF;
        public string CPF
        {
            get { return _CPF; }
            set { this.RaiseAndSetIfChanged(ref _CPF, value); }
        }

        /// <summary>
        /// Clears what was typed and shown on the page, so a new sign-in starts from an empty CPF.
        /// </summary>
        public System.Threading.Tasks.Task CleanSessionAsync()
        {
            // A null CPF makes cpfValid false, which disables the command.
            CPF = null;
            ServerMessage = null;
            return System.Threading.Tasks.Task.CompletedTask;
        }

        ObservableAsPropertyHelper<bool> _IsValidCPF;
        public bool IsValidCPF => _IsValidCPF.Value;
    }

    /// <summary>
    /// These types have no members; SignupPageModelNavigator is the root that CheckLoginPageModel
    /// resets to for signup.
    /// </summary>
    public class SignupPageModelNavigator : BasePageModel
    {
    }

    public class CheckLoginPageModelNavigator : BasePageModel
    {
    }

    public class UpdateStatusModelPageModelNavigator : BasePageModel
    {
    }
    public class DragAndDropPageModelNavigator : BasePageModel
    {
    }
}
