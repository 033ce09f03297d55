/*
 * View model for a modal page that rejects a service visit with a motive. Reactive streams over
 * Visita, Motivo and IsBusy combine into CanSubmit. RejectCommand runs Reject, which reads an
 * optional day count from the hosting SimpleRejectPage and sends the rejected status to the
 * service inside a loading modal. It then runs UpdateCommand, records the visit date and closes
 * the modal. CancelCommand only closes the modal.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using LORRERA.API;
using LORRERA.Pages;
using LORRERA.Services;
using LORRERA.Services.Responses;
using System.Windows.Input;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Diacritics.Extensions;

namespace LORRERA
{
    public class SimpleRejectPageModel : LORRERAPageModel
    {

        VisitaPrestador _Visita;
        public VisitaPrestador Visita
        {
            get { return _Visita; }
            set { this.RaiseAndSetIfChanged(ref _Visita, value); }
        }

        string _Motivo;
        public string Motivo
        {
            get { return _Motivo; }
            set { this.RaiseAndSetIfChanged(ref _Motivo, value); }
        }

        ICommand _SubmitCommand;
        public ICommand SubmitCommand
        {
            get { return _SubmitCommand; }
            set { this.RaiseAndSetIfChanged(ref _SubmitCommand, value); }
        }

        /// <summary>
        /// Assigned from outside this class; Reject executes it with the current visit when it is
        /// set.
        /// </summary>
        ICommand _UpdateCommand;
        public ICommand UpdateCommand
        {
            get { return _UpdateCommand; }
            set { this.RaiseAndSetIfChanged(ref _UpdateCommand, value); }
        }

        ICommand _RejectCommand;
        public ICommand RejectCommand
        {
            get { return _RejectCommand; }
            set { this.RaiseAndSetIfChanged(ref _RejectCommand, value); }
        }

        ICommand _CancelCommand;
        public ICommand CancelCommand
        {
            get { return _CancelCommand; }
            set { this.RaiseAndSetIfChanged(ref _CancelCommand, value); }
        }

        /// <summary>
        /// True only while a visit is set, the motive check passes and no operation is busy.
        /// </summary>
        ObservableAsPropertyHelper<bool> _CanSubmit;
        public bool CanSubmit => _CanSubmit.Value;


        #region INIT

        public SimpleRejectPageModel()
        {

            var isAcceptable = this.WhenAnyValue(x => x.Visita)
                                   .Select(x => x != null);

            // A motive is required unless the Emergencial feature flag is on. For example, with a
            // visit set and a motive of "  ", this yields false with the flag off and true with it
            // on.
            var isMotivoOk = this.WhenAnyValue(x => x.Motivo)
                                   .CombineLatest(this.WhenAnyValue(xs => xs.Visita), (motivo, visita) =>
                                                  visita != null && (FeatureFlags.Current.Emergencial || !string.IsNullOrWhiteSpace(motivo))
                                      );


            var canSubmit = Observable.CombineLatest(isAcceptable, isMotivoOk, this.WhenAnyValue(x => x.IsBusy),
                                                      (a, b, c) => a && b && c == false);


            _CanSubmit = canSubmit.ToProperty(this, x => x.CanSubmit);
            RejectCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(Reject);

            HasBackButton = true;
            HasMenuButton = false;
            QuickBarVisible = true;
            TabBarVisible = false;

            this.PageTitle = "Chamado";
            PageTitleVisible = true;

            GoBackCommand = GoBackModalCommand;

            // The motive starts empty, so the motive check fails until text is typed, unless the
            // flag is on.
            this.Motivo = "";

            // Null visits are filtered out, so the title stays "Chamado" until a visit with its
            // call ID is assigned.
            this.WhenAnyValue(x => x.Visita).Where(x => x != null).Select(x => x.ID_CHAMADO).Subscribe(
                    text =>
                    {
                        PageTitle = string.Format("Chamado {0}", text);
                    });


            CancelCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(async _ =>
             {
                 return await PopModal();
             });
        }
        #endregion
        private async Task<Unit> Reject(Unit a)
        {
            // Returns at once while busy, so a repeated tap does not send a second rejection.
            if (IsBusy)
            {
                return Unit.Default;
            }

            IsBusy = true;
            // This value is sent when the page has no selection; otherwise the page's selected
            // value replaces it.
            string qtdDias = "-1";

            var x = CurrentPage as SimpleRejectPage;
            if (x.GetIsSelected())
            {
                qtdDias = x.GetSelected();
            }
            // The service call runs inside the loading modal. A thrown exception is shown as an
            // alert and not rethrown, so the update, date record and modal close below still run.
            await ShowLoadingModal(async () =>
            {
                try
                {
                    await Service.AlteraDadosVisita(Visita.ID_VISITA_TAKI, AppData.CurrentUser.ID_PRESTADOR_TECNICO, StatusMobile.REJEITADO, Motivo, null, qtdDias, AppData.CurrentUser.PrestadorAusenteUUID);
                }
                catch (Exception)
                {
                    await (CurrentPage as ContentPage).DisplayAlert("Ops!", "Problemas na alteração de dados de visita", "Ok");
                }
            });

            UpdateCommand?.Execute(Visita);

            AppData.DateEventHappened(this.Visita.Date);


            await PopModal();
            // Busy is cleared only after the modal is popped, which keeps CanSubmit false for the
            // whole flow.
            IsBusy = false;
            return Unit.Default;
        }

    }
}
