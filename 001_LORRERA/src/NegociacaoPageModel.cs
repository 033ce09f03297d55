/*
 * Drives a page for negotiating a visit's distance and toll. The user picks additional value
 * items, asks the server for an estimate, then accepts or rejects the visit. The negotiable items
 * are loaded once at construction. The available subset is derived reactively from items not
 * marked InUse; picking or removing an item flips that flag and reassigns the list so the
 * derivation reruns. Submit validates the typed values, queries the server and replaces the inputs
 * with the returned figures. Accept and Reject call the service inside a loading modal, record an
 * event date, close the modal and report through OnCompletionHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using Splat;
using LORRERA.API;
using LORRERA.Services;
using LORRERA.Services.Responses;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    public class NegociacaoPageModel : LORRERAPageModel
    {
        string _QtdKm;
        public string QtdKm { get => _QtdKm; set => this.RaiseAndSetIfChanged(ref _QtdKm, value); }

        string _Pedagio;
        public string Pedagio { get => _Pedagio; set => this.RaiseAndSetIfChanged(ref _Pedagio, value); }

        VisitaPrestador _Visita;
        public VisitaPrestador Visita { get => _Visita; set => this.RaiseAndSetIfChanged(ref _Visita, value); }

        bool _IsBloquearChamado;
        public bool IsBloquearChamado { get => _IsBloquearChamado; set => this.RaiseAndSetIfChanged(ref _IsBloquearChamado, value); }

        string _BloquearChamado;
        public string BloquearChamado { get => _BloquearChamado; set => this.RaiseAndSetIfChanged(ref _BloquearChamado, value); }

        PrestadorTecnico _Tecnico;
        public PrestadorTecnico Tecnico { get => _Tecnico; set => this.RaiseAndSetIfChanged(ref _Tecnico, value); }

        string _DS_HORARIO;
        public string DS_HORARIO { get => _DS_HORARIO; set => this.RaiseAndSetIfChanged(ref _DS_HORARIO, value); }

        string _Obs;
        public string Obs { get => _Obs; set => this.RaiseAndSetIfChanged(ref _Obs, value); }

        /// <summary>
        /// Invoked with true as the first argument after Accept and false after Reject; both shown
        /// calls pass false as the second.
        /// </summary>
        Action<bool, bool> _OnCompletionHandler;
        public Action<bool, bool> OnCompletionHandler { get => _OnCompletionHandler; set => this.RaiseAndSetIfChanged(ref _OnCompletionHandler, value); }

        /// <summary>
        /// Read-only view recomputed whenever Negociaveis is assigned a non-null list; holds only
        /// items whose InUse is false.
        /// </summary>
        readonly ObservableAsPropertyHelper<IEnumerable<TipoValorAdicionalResponse.Item>> _NegociaveisAvailable;
        public IEnumerable<TipoValorAdicionalResponse.Item> NegociaveisAvailable => _NegociaveisAvailable.Value;

        public Interaction<Unit, Unit> InvalidKmValueInteraction { get; }
        public Interaction<Unit, Unit> InvalidPedagioValueInteraction { get; }
        public Interaction<Unit, Unit> ProcessingErrorInteraction { get; }

        /// <summary>
        /// Full list of items; each item carries its own InUse flag, so usage state lives on the
        /// items rather than in a separate collection.
        /// </summary>
        IList<TipoValorAdicionalResponse.Item> _Negociaveis;
        public IList<TipoValorAdicionalResponse.Item> Negociaveis
        {
            get => _Negociaveis;
            set => this.RaiseAndSetIfChanged(ref _Negociaveis, value);
        }

        TipoValorAdicionalResponse.Item _AdicionalSelecionado;
        public TipoValorAdicionalResponse.Item AdicionalSelecionado
        {
            get => _AdicionalSelecionado;
            set => this.RaiseAndSetIfChanged(ref _AdicionalSelecionado, value);
        }


        /// <summary>
        /// Set by UseAdicional and cleared by RemoveItem.
        /// </summary>
        TipoValorAdicionalResponse.Item _UltimoAdicionalAdicionado;
        public TipoValorAdicionalResponse.Item UltimoAdicionalAdicionado
        {
            get => _UltimoAdicionalAdicionado;
            set => this.RaiseAndSetIfChanged(ref _UltimoAdicionalAdicionado, value);
        }


        ICommand _SubmitCommand;
        public ICommand SubmitCommand { get => _SubmitCommand; set => this.RaiseAndSetIfChanged(ref _SubmitCommand, value); }

        bool _HasResults;
        public bool HasResults { get => _HasResults; set => this.RaiseAndSetIfChanged(ref _HasResults, value); }

        bool _IsQueryingServer;

        public bool IsQueryingServer { get => _IsQueryingServer; set => this.RaiseAndSetIfChanged(ref _IsQueryingServer, value); }

        string _ResultText;
        public string ResultText { get => _ResultText; set => this.RaiseAndSetIfChanged(ref _ResultText, value); }


        ICommand _AcceptCommand;
        public ICommand AcceptCommand { get => _AcceptCommand; set => this.RaiseAndSetIfChanged(ref _AcceptCommand, value); }

        ICommand _RejectCommand;
        public ICommand RejectCommand { get => _RejectCommand; set => this.RaiseAndSetIfChanged(ref _RejectCommand, value); }

        public NegociacaoPageModel()
        {
            PageTitle = "Negociar chamado";
            HasHeader = true;
            HasBackButton = true;
            HasMenuButton = true;
            QuickBarVisible = true;
            TabBarVisible = false;
            PageTitleVisible = true;

            // Null lists are skipped, so the available view stays at its default until the
            // download completes. Example: three items with one InUse yields two available.
            _NegociaveisAvailable = this.WhenAnyValue(x => x.Negociaveis)
                                        .ObserveOn(RxApp.MainThreadScheduler)
                                        .SubscribeOn(RxApp.MainThreadScheduler)
                                        .Where(x => x != null)
                                        .Select(x => x.Where(i => !i.InUse).ToList())
                                        .ToProperty(this, x => x.NegociaveisAvailable);

            // Not awaited, so the constructor returns before the list arrives;
            // NegociaveisAvailable fills in once Negociaveis is set.
            DownloadAdicionais().GetAwaiter();

            GoBackCommand = GoBackModalCommand;

            this.WhenAnyValue(x => x.Visita)
                .Where(x => x != null)
                .Subscribe(InitFields);

            // Picking an item in the view marks it used through UseAdicional.
            this.WhenAnyValue(x => x.AdicionalSelecionado)
                .Where(x => x != null)
                .Subscribe(UseAdicional);

            SubmitCommand = ReactiveUI.ReactiveCommand.CreateFromTask<Unit, Unit>(Submit);

            AcceptCommand = ReactiveUI.ReactiveCommand.CreateFromTask<Unit, Unit>(Accept);
            RejectCommand = ReactiveUI.ReactiveCommand.CreateFromTask<Unit, Unit>(Reject);

            InvalidKmValueInteraction = new Interaction<Unit, Unit>();
            InvalidPedagioValueInteraction = new Interaction<Unit, Unit>();
            ProcessingErrorInteraction = new Interaction<Unit, Unit>();

        }

        async Task DownloadAdicionais()
        {
            var result = await Service.ListaValoresAdicionais();
            Negociaveis = result.ToList();
        }

        void UseAdicional(TipoValorAdicionalResponse.Item item)
        {
            // The item is mutated in place and is shared by the old and new list instances.
            item.InUse = true;
            UltimoAdicionalAdicionado = item;
            // ToList makes a new list instance so RaiseAndSetIfChanged sees a changed reference
            // and the filter reruns; reassigning the same list would raise nothing.
            Negociaveis = Negociaveis.ToList();
        }

        void InitFields(VisitaPrestador visita)
        {
        }

        /// <summary>
        /// Reverse of UseAdicional, called from outside this class; it returns the item to the
        /// available view.
        /// </summary>
        public void RemoveItem(TipoValorAdicionalResponse.Item item){
            item.InUse = false;
            UltimoAdicionalAdicionado = null;
            Negociaveis = Negociaveis.ToList();
        }

        async Task<Unit> Accept(Unit a)
        {
            // Captured before the await so the service call uses the technician and visit present
            // when the command started.
            var prestador = Tecnico;
            var visita = Visita;
            await ShowLoadingModal(async () =>
            {
                await Service.AceitarVisitaNegociada(prestador, visita, QtdKm, Pedagio, Obs, DateTime.Now, DS_HORARIO);
            });
            // Accept records the current time, whereas Reject records the visit's own Date.
            AppData.DateEventHappened(DateTime.Now);
            await PopModal();
            OnCompletionHandler?.Invoke(true, false);
            return Unit.Default;

        }

        async Task<Unit> Reject(Unit a)
        {
            await ShowLoadingModal(async () =>
            {
                try
                {
                    // Marks the visit REJEITADO with a fixed reason. Visita must be non-null here
                    // or reading ID_VISITA_TAKI throws.
                    await Service.AlteraDadosVisita(Visita.ID_VISITA_TAKI, AppData.CurrentUser.ID_PRESTADOR_TECNICO, StatusMobile.REJEITADO, "Não aceita condições km/pedágio");
                }
                catch (Exception e)
                {
                    // After the alert, the modal still closes and the handler still reports false
                    // below.
                    await(this.GetCurrentPage() as ContentPage).DisplayAlert("Ops!", "Problemas na alteração de dados de visita", "Ok");
                }
            });
            AppData.DateEventHappened(Visita.Date);
            await PopModal();
            OnCompletionHandler?.Invoke(false, false);
            return Unit.Default;
        }


        async Task<Unit> Submit(Unit a)
        {
            float qtdkm = 0;
            try
            {
                // Commas become dots and the invariant culture is used, so "12,5" parses as 12.5.
                // A null entry becomes an empty string, which throws FormatException and is
                // treated as invalid.
                qtdkm = float.Parse((QtdKm ?? "").Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                qtdkm = -1;
            }
            catch(ArgumentException){
                qtdkm = -1;
            }

            // Negative values such as "-3" are rejected the same way as unparseable text.
            if (qtdkm < 0)
            {
                await InvalidKmValueInteraction.Handle(Unit.Default);
                return Unit.Default;
            }

            float qtdpedagio = 0;
            // Unlike km, a blank toll is accepted and counts as 0.
            if (!String.IsNullOrWhiteSpace(Pedagio))
            { 
                try
                {
                    qtdpedagio = float.Parse(Pedagio.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    qtdpedagio = -1;
                }
                catch (ArgumentException)
                {
                    qtdpedagio = -1;
                }
            }

            if (qtdpedagio < 0)
            {
                await InvalidPedagioValueInteraction.Handle(Unit.Default);
                return Unit.Default;
            }

            var prestador = Tecnico;
            var visita = Visita;


            // Clears the previous estimate before querying.
            ServerMessage = "";
            HasResults = false;
            IsQueryingServer = true;
            try
            {

            // Sends the text values with dots rather than the parsed floats. QtdKm is non-null
            // here because parsing it succeeded above.
            var result = await Service.EstimarPedagio(prestador, visita, QtdKm.Replace(",", "."), (Pedagio ?? "").Replace(",", "."));

            // A null reply, MessageCode 996 or a missing VALIDA_PEDAGIO all route to
            // ProcessingErrorInteraction.
            if(result == null || result.MessageCode == 996 || result.VALIDA_PEDAGIO == null){


                IsQueryingServer = false;
                await ProcessingErrorInteraction.Handle(Unit.Default);
                return Unit.Default;
            }


            var regras = "";

            // Rules are joined one per line and appended after the totals.
            if(result.VALIDA_PEDAGIO.kmRules != null)
                regras = string.Join("\n", result.VALIDA_PEDAGIO.kmRules);

            HasResults = true;
            // The inputs are replaced with the server's final values, so a later Accept or
            // resubmit uses them. ToString follows the current culture and may produce a comma,
            // which the Replace calls on the next Submit accept.
            QtdKm = result.VALIDA_PEDAGIO.finalKm.ToString();
            Pedagio = result.VALIDA_PEDAGIO.finalToll.ToString();

            // F0 rounds km to a whole number and F2 gives the toll two decimals. For example, 12.6
            // and 8.5 display as "KM: 13" and "Pedágio: 8.50", with the current culture's
            // separator.
            var str = string.Format("KM: {0:F0}\nPedágio: {1:F2}", result.VALIDA_PEDAGIO.finalKm, result.VALIDA_PEDAGIO.finalToll);
            ServerMessage = str + "\n\n" + regras;
            return Unit.Default;
            }
            catch
            {
                // The flag is cleared before rethrowing so the spinner stops while the exception
                // reaches the ReactiveCommand's ThrownExceptions.
                IsQueryingServer = false;
                throw;
            }
        }
    }
}
