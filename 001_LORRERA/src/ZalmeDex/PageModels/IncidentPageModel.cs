/*
 * Lets a technician enter a ticket number, load that ticket's visits and select the first one if
 * it belongs to the current user. It then sets an estimated travel time in 15-minute steps and
 * starts and stops a trip. Data moves from Chamado through CheckChamadoCommand and LoadIncidents
 * into Incidents and SelectedIncident. SelectedIncident then enables StartTripCommand. StartTrip
 * records the visit in AppData.CurrentStats, sends the estimate and sets _needToCloseMap. StopTrip
 * reads that flag to decide whether to close the map, then clears the shared state. GoBackCommand
 * also runs StopTrip, so leaving the page resets the trip as well.
 */
using System;
using ReactiveUI;
using LORRERA.Services;
using LORRERA.Services.Extras;
using System.Collections.Generic;
using LORRERA.Services.Responses;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using static LORRERA.Services.JSONServices.Request;
using System.Windows.Input;
using System.Linq;
using LORRERA.ZalmeDex.Api;
using Xamarin.Forms;
using Plugin.Geolocator.Abstractions;
using System.Threading.Tasks;
using System.Reactive.Subjects;

namespace LORRERA.ZalmeDex.PageModels
{
    public class IncidentPageModel : LORRERAPageModel
    {
        #region Fields
        private string _Chamado;
        public string Chamado
        {
            get { return _Chamado; }
            set { this.RaiseAndSetIfChanged(ref _Chamado, value); }
        }

        private string _ChamadoLabelError;
        public string ChamadoLabelError
        {
            get { return _ChamadoLabelError; }
            set { this.RaiseAndSetIfChanged(ref _ChamadoLabelError, value); }
        }

        private string _SelectedIncidentLabel;
        public string SelectedIncidentLabel
        {
            get { return _SelectedIncidentLabel; }
            set { this.RaiseAndSetIfChanged(ref _SelectedIncidentLabel, value); }
        }
        #endregion

        #region Fields
        private readonly CompositeDisposable _bag;

        private bool _isTrackingTrip;
        public bool IsTrackingTrip
        {
            get { return _isTrackingTrip; }
            private set { this.RaiseAndSetIfChanged(ref _isTrackingTrip, value); }
        }

        public ReactiveCommandBase<System.Reactive.Unit, IList<System.Reactive.Unit>> StartTripCommand { get; }
        public ReactiveCommandBase<System.Reactive.Unit, IList<System.Reactive.Unit>> StopTripCommand { get; }

        private Geolocator _geolocator;
        public Geolocator Geolocator
        {
            get { return _geolocator; }
            private set { _geolocator = value; }
        }

        private IDisposable _incidentUpdater;

        private PrestadorTecnico _currentUser;
        public PrestadorTecnico CurrentUser
        {
            get { return _currentUser; }
            set { this.RaiseAndSetIfChanged(ref _currentUser, value); }
        }

        private IList<VisitaPrestador> _incidents = new List<VisitaPrestador>();
        public IList<VisitaPrestador> Incidents
        {
            get { return _incidents; }
            private set { this.RaiseAndSetIfChanged(ref _incidents, value); }
        }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CheckChamadoCommand { get; }

        public ICommand ChangeTimeCommand { get; }

        private VisitaPrestador _selectedIncident;
        public VisitaPrestador SelectedIncident
        {
            get { return _selectedIncident; }
            set { this.RaiseAndSetIfChanged(ref _selectedIncident, value); }
        }

        /// <summary>
        /// Derived from SelectedIncident, so it turns true whenever a visit is selected and false
        /// when the selection is cleared.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _hasSelectedIncident;
        public bool HasSelectedIncident => _hasSelectedIncident.Value;

        private int _Minutes = 0;
        private string _MinutesText = "0h00min";

        /// <summary>
        /// Set only after StartTrip's estimate call completes. StopTrip reads it to decide whether
        /// TicketRequest.CloseMap runs.
        /// </summary>
        private bool _needToCloseMap;
        #endregion

        public IncidentPageModel()
        {
            _bag = new CompositeDisposable();

            HasBackButton = true;

            // The same observable feeds both HasSelectedIncident and StartTripCommand's
            // can-execute, so the button and the property always agree.
            var hasSelectedIncident = this.WhenAnyValue(xs => xs.SelectedIncident).Select(xs => xs != null);
            _hasSelectedIncident = hasSelectedIncident.ToProperty(this, xs => xs.HasSelectedIncident);

            // Emits IsTrackingTrip unchanged, so StopTripCommand can execute only while a trip is
            // being tracked.
            var hasntStartedTracking = this.WhenAnyValue(xs => xs.IsTrackingTrip);

            // CheckChamadoCommand stays disabled while the ticket field is null or empty.
            var hasChamadoSelected = this.WhenAnyValue(xs => xs.Chamado).Select(xs => !string.IsNullOrEmpty(xs));

            StartTripCommand = ReactiveCommand.CreateCombined(new[]
            {
                ReactiveCommand.CreateFromTask(StartTrip)
            }, hasSelectedIncident);

            StopTripCommand = ReactiveCommand.CreateCombined(new[]
           {
                ReactiveCommand.CreateFromTask(StopTrip)
            }, hasntStartedTracking);

            CheckChamadoCommand = ReactiveCommand.CreateFromTask(LoadIncidents, hasChamadoSelected);

            // Combines StopTrip with the page pop, so leaving the page also clears the selected
            // visit and the tracked trip.
            GoBackCommand = ReactiveCommand.CreateCombined(new[]
           {
                ReactiveCommand.CreateFromTask(StopTrip),
                ReactiveCommand.CreateFromTask(GoBack),
            });

            // The command parameter from the view picks the direction of the change.
            ChangeTimeCommand = new Command(ChangeTime);
        }

        public int Minutes
        {
            get { return _Minutes; }
            set
            {
                this.RaiseAndSetIfChanged(ref _Minutes, value);
                // Formats whole hours, then the remaining minutes padded to two digits. For
                // example, 135 becomes "2h15min" and 45 becomes "0h45min".
                MinutesText = $"{value / 60:D}h{value % 60:D2}min";
            }
        }
        public string MinutesText
        {
            get { return _MinutesText; }
            set { this.RaiseAndSetIfChanged(ref _MinutesText, value); }
        }

        private async Task GoBack()
        {
            await Pop();
            return;
        }

        private void ChangeTime(object args)
        {
            // Any parameter other than "More", including null, decreases the time. The lower bound
            // is zero, so 0 minus 15 stays 0.
            if ((string)args == "More")
            {
                Minutes = Math.Max(0, Minutes + 15);
            }
            else
            {
                Minutes = Math.Max(0, Minutes - 15);
            }
        }


        #region Actions
        private async Task StartTrip()
        {
            // Set before the network call, so StopTripCommand is enabled as soon as the trip
            // starts.
            IsTrackingTrip = true;
            AppData.CurrentStats.ChamadoEmAndamento = SelectedIncident;
            await JSONServices.Current
                .EnviarEstimativaTempo(SelectedIncident, "Tempo estimado: " + MinutesText);
            // Only reached if EnviarEstimativaTempo completes without throwing. If it throws, the
            // flag keeps its previous value.
            _needToCloseMap = true;
        }

        private async Task StopTrip()
        {
            // The map is closed only after a trip was started and while a visit is still selected.
            if (_needToCloseMap && _selectedIncident != null)
                TicketRequest.CloseMap(SelectedIncident);

            // Clearing SelectedIncident disables StartTripCommand. Emptying Chamado disables
            // CheckChamadoCommand until a new number is typed.
            AppData.CurrentStats.ChamadoEmAndamento = SelectedIncident = null;
            Chamado = "";
            Minutes = 0;
            IsTrackingTrip = false;
        }

        private void UpdateIncident(Position pos)
        {

        }
        #endregion

        /// <summary>
        /// Sends one LISTA_VISITA request filtered by ticket id and maps the response to its visit
        /// list.
        /// </summary>
        private static IObservable<IList<VisitaPrestador>> VisitasPorChamado(string idChamado)
            => JSONServices.ExecuteRequest<ListaVisitaPrestadorResponse>(ReactiveAdditions.OnceObservable(new JSONServices.Request
            {
                COD_TRANSACAO = WebService.CallID.LISTA_VISITA,
                VISITA_PRESTADOR_DTO = new VisitaPrestadorDTO
                {
                    ID_CHAMADO = idChamado,
                }
            })).Select(result => result.LISTA_VISITA_PRESTADOR);

        private async Task LoadIncidents()
        {
            try
            {
                ChamadoLabelError = "";
                // Clearing the selection first keeps StartTripCommand disabled while the lookup
                // runs or if it fails.
                SelectedIncident = null;
                // Awaiting the one-shot observable yields the single list it emits.
                var incidents = await VisitasPorChamado(Chamado);
                // Incidents holds a sorted copy. The visit selected below is taken from the
                // response order, not from this sorted list.
                Incidents = incidents.OrderBy(xs => xs.ID_CHAMADO).ToList();


                if (incidents.Count == 0)
                {
                    ChamadoLabelError = "Chamado não encontrado";
                }
                else
                {
                    var selectedIncident = incidents.First();

                    // make sure the technician is capable of selecting the ticket
                    if (CurrentUser.ID_PRESTADOR_TECNICO != selectedIncident.ID_PRESTADOR_TECNICO)
                    {
                        // The ticket exists but its first visit belongs to another technician, so
                        // nothing is selected.
                        ChamadoLabelError = "Numero de chamado inválido";
                    }
                    else
                    {
                        SelectedIncidentLabel = $"Chamado #{Chamado} encontrado";
                        SelectedIncident = selectedIncident;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including a null response list or a null CurrentUser, ends here.
                // Incidents is then emptied and SelectedIncident stays null.
                ChamadoLabelError = "Erro ao carregar";
                Incidents = new List<VisitaPrestador>();
            }
        }
    }
}
