/*
 * Wraps one form-encoded POST endpoint in Rx observables. Each public call builds a Request, and
 * ExecuteRequest turns it into JSON prefixed with "transacao=", URL-encodes it, and sends it with
 * a bearer token through a retry policy. The reply is then parsed by APIStatus.GetResult. Update
 * requests for the visit list pass through a throttled subject. The fetched list is joined with
 * cached questionnaires, given attachments from BlobCache.UserAccount, and pushed into
 * VisitasSubject, which CalculaHome reads to refresh the app's CurrentStats. Static fields hold
 * the shared HttpClient, retry policy and singleton, while user and connection state come from the
 * App's Data and Service objects.
 */
using Akavache;
using Flurl;
using LORRERA.API;
using LORRERA.Services.Responses;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using LORRERA.API.ResponseTypes;
using LORRERA.Models;
using LORRERA.API.Models;

namespace LORRERA.Services
{
    /// <summary>
    /// Usually reached through Current. The constructor dereferences
    /// ((App)Application.Current).Data, so the App must have set Data before the first instance is
    /// built.
    /// </summary>
    public class JSONServices: ReactiveObject
    {
        /// <summary>
        /// Backing field for Current, assigned on first access.
        /// </summary>
        static JSONServices _Current;

        /// <summary>
        /// Starts true, so anyone watching IsUpdatingVisitasObservable sees "updating" until the
        /// first fetch pushes false.
        /// </summary>
        readonly BehaviorSubject<bool> IsUpdatingVisitasSubject = new BehaviorSubject<bool>(true);
        /// <summary>
        /// Only whether the value is null matters; the text itself is never read. The initial null
        /// is filtered out by the subscriber.
        /// </summary>
        readonly BehaviorSubject<string> RequestVisitaSubject = new BehaviorSubject<string>(null);

        /// <summary>
        /// Sets up two subscriptions that last for the lifetime of the instance: the throttled
        /// fetch loop that feeds VisitasSubject, and the stats calculation that reads from it.
        /// </summary>
        public JSONServices()
        {
            // Throttle waits for one second of quiet, so a burst of update requests results in a
            // single fetch. The null check skips the subject's initial null value, which would
            // otherwise trigger a fetch as soon as this service is built, and a request still
            // pending when the user logged out, which has no provider to ask for. Requests come
            // from several threads at once; Synchronize keeps Throttle from losing all of them.
            RequestVisitaSubject.Synchronize().Throttle(TimeSpan.FromSeconds(1)).Subscribe(item =>
            {
                // Data is read on each throttled request rather than captured once, so the user
                // logged in at that moment is the one queried.
                var data = ((App)Application.Current).Data;
                if (item == null || data.CurrentUser == null) return;

                Log("Updating list, please wait");
                IsUpdatingVisitasSubject.OnNext(true);

                // Catch turns any failure from the request, parsing or questionnaire join into an
                // empty list. Subscribers still receive a list and the updating flag is still
                // cleared. Do then refreshes the connection state after every outcome, including
                // the empty fallback.
                VisitasPorPrestador(data.CurrentUser.ID_PRESTADOR).Catch<IList<LORRERA.Services.Responses.VisitaPrestador>, Exception>(arg =>
                {
                    Log($"Exception happened. \n{arg}");
                    return new List<LORRERA.Services.Responses.VisitaPrestador>().OnceObservable<IList<LORRERA.Services.Responses.VisitaPrestador>>();
                }).Do(obj => {
                    ((App)Application.Current).Service.UpdateConnectionState();
                })
                .Subscribe((items) =>
                {
                    Log("Continue");
                    // The list is pushed before the flag turns false. A subscriber reacting to
                    // false can then read the new list, because the BehaviorSubject replays its
                    // latest value.
                    VisitasSubject.OnNext(items);
                    IsUpdatingVisitasSubject.OnNext(false);
                });
            });

            var data = ((App)Application.Current).Data;
            // Nulls are filtered out because VisitasSubject starts at null, and the stats
            // calculations enumerate each list without a null check.
            CalculaHome(data.CurrentUserObservable, Visitas.Where(x => x != null)).Subscribe((stats) =>
            {
                // Fields are copied into the existing CurrentStats object instead of replacing it,
                // so code already holding that reference sees the new values.
                var current = ((App) Application.Current).Data.CurrentStats;

                current.ChamadoEmAndamento = stats.ChamadoEmAndamento;
                current.ChamadosADistribuir = stats.ChamadosADistribuir;
                current.ChamadosAtivos = stats.ChamadosAtivos;
                current.ChamadosAtivosPorTecnico = stats.ChamadosAtivosPorTecnico;
                current.ProximoChamado = stats.ProximoChamado;

                current.Tecnicos = stats.Tecnicos;
            });
        }

        /// <summary>
        /// Public and initially null. Direct subscribers through Visitas receive that null first,
        /// and other code can push lists into it as well.
        /// </summary>
        readonly public BehaviorSubject<IList<VisitaPrestador>> VisitasSubject = new BehaviorSubject<IList<VisitaPrestador>>(null);

        static public JSONServices Current => _Current ?? (_Current = new JSONServices());

        public IObservable<IList<VisitaPrestador>> Visitas => VisitasSubject;
        /// <summary>
        /// Both SubscribeOn and ObserveOn use the main-thread scheduler. Flag changes raised from
        /// the throttle's background thread are therefore delivered on the UI thread.
        /// </summary>
        public IObservable<bool> IsUpdatingVisitasObservable => IsUpdatingVisitasSubject.SubscribeOn(RxApp.MainThreadScheduler).ObserveOn(RxApp.MainThreadScheduler);

        /// <summary>
        /// Solicitar a atualização da lista de visitas
        /// </summary>
        public void RequestVisitasUpdate()
        {
            // Each call restarts the one-second throttle window. Three calls 300 ms apart
            // therefore produce a single fetch, about one second after the third call.
            RequestVisitaSubject.OnNext("visitas");
        }

        public IObservable<WebService.StatusTecnico> ConsultaTecnico(string CPF)
        {
            Log("ConsultaTecnico(" + CPF + ", ***)");

            var webRequest = ExecuteRequest<TecnicoResponse>(new Request
            {
                COD_TRANSACAO = WebService.CallID.CONSULTA_TECNICO_V2,
                NR_CPF = CPF
            }.OnceObservable());

            return webRequest
                .Select(response =>
                {
                    var eresponse = response;

                    // Compares Message with three exact strings. Any other text, including null or
                    // an empty "{}" reply, maps to Inexistente, the same as "INEXISTENTE".
                    if (eresponse.Message == "INEXISTENTE")
                    {
                        return WebService.StatusTecnico.Inexistente;
                    }
                        
                    if (eresponse.Message == "CADASTRADO")
                    {
                        return WebService.StatusTecnico.Cadastrado;
                    }
                        
                    if (eresponse.Message == "AGUARDANDO CONFIRMACAO")
                    {
                        return WebService.StatusTecnico.AguardandoConfirmacao;
                    }

                    return WebService.StatusTecnico.Inexistente;
                });
        }

        public IObservable<BasicResponse> EnviarEstimativaTempo(VisitaPrestador visita, string estimativa)
        {
            Log($"EnviarEstimativaTempo({visita.ID_CHAMADO}, {estimativa})");
            // ID_VISITA and ID_VISITA_TAKI both carry the visit's ID_VISITA_TAKI; ID_CHAMADO is
            // only used in the log line.
            return ExecuteRequest<BasicResponse>(new Request
            {
                COD_TRANSACAO = WebService.CallID.INCLUIR_OBS,
                ID_VISITA = visita.ID_VISITA_TAKI,
                ID_VISITA_TAKI = visita.ID_VISITA_TAKI,
                DS_OBS = estimativa
            }.OnceObservable());
        }

        public IObservable<PrestadorTecnico> LoginTecnico(string CPF, string senha)
        {
            Log("LoginTecnico(" + CPF + ", ***)");
            // Replay makes the token-saving subscription and the caller share a single response
            // instead of each starting its own request. Connect sends the login at once, and a
            // caller that subscribes later still receives the buffered reply.
            var webRequest = ExecuteRequest<TecnicoResponse>(new Request
            {
                COD_TRANSACAO = WebService.CallID.LOGIN_TECNICO,
                DS_LOGIN = CPF,
                DS_SENHA = senha
            }.OnceObservable()).Replay();

            webRequest.Select(x => x.ACCESS_TOKEN).Subscribe((token) =>
            {
                // A response without ACCESS_TOKEN leaves the stored OAuth token unchanged.
                if (token == null) return;

                // The expiry uses the device's local clock: ExpiresIn 3600 received at 10:00 gives
                // 11:00, stored next to the token.
                var future = DateTime.Now.AddSeconds(token.ExpiresIn);
                Settings.OAuthToken = Tuple.Create(token.AccessToken, future);
            });

            webRequest.Connect();

            return webRequest.Select(response => response.TECNICO);
        }

        public IObservable<BasicResponse> AtualizarLocalizacaoTecnico(PrestadorTecnico tecnico, double latitude, double longitude)
        {
            Log("AtualizarLocalizacaoTecnico(" + tecnico.ID_PRESTADOR_TECNICO + ")");

            var service = ((App)Application.Current).Service;
            var data = ((App)Application.Current).Data;
            // When offline, an empty BasicResponse is returned without building a request.
            // DoRequestAsync would also short-circuit to "{}" in that state.
            if (service.CurrentConnectionState == ConnectionState.Offline)
            {
                return new BasicResponse().OnceObservable();
            }

            // Only the ID and coordinates are set. The other reference-type properties of
            // PrestadorTecnico are null and are left out of the JSON by JSONSettings.
            return ExecuteRequest<BasicResponse>(new Request
            {
                COD_TRANSACAO = WebService.CallID.ATUALIZA_DADOS_TECNICO,
                TECNICO = new LORRERA.Services.Responses.PrestadorTecnico
                {
                    ID_PRESTADOR_TECNICO = tecnico.ID_PRESTADOR_TECNICO,
                    NR_LATITUDE_MOB = latitude,
                    NR_LONGITUDE_MOB = longitude
                }
            }.OnceObservable());
        }

        public IObservable<ListaQuestionarioResponse> Questionarios()
        {
            Log("Obtendo questionarios");
            return ExecuteRequest<ListaQuestionarioResponse>(new Request
            {
                COD_TRANSACAO = WebService.CallID.QUESTIONARIOS
            }.OnceObservable())
            .Select(DisplayQuestionarios);
        }

        /// <summary>
        /// Returns its argument unchanged, so the Select in Questionarios passes each response
        /// through as is.
        /// </summary>
        T DisplayQuestionarios<T>(T response)
        {
            return response;
        }

        public IObservable<IList<Questionario>> QuestionariosOuCache()
        {
            // GetOrFetchObject returns the "questoes_ng" entry from the local cache if it has not
            // expired. Otherwise it calls Questionarios and stores the response for one day. Only
            // LISTA_QUESTIONARIO is passed on.
            return BlobCache.LocalMachine
              .GetOrFetchObject("questoes_ng", () => Questionarios(), DateTimeOffset.Now.AddDays(1))
              .Select(x => x.LISTA_QUESTIONARIO);
        }

        public IObservable<Questionario> Questionario(string id)
        {
            // GetAndFetchLatest emits the cached value for id, if any, and then the freshly
            // fetched one, so subscribers can receive two values. The fetch downloads the full
            // questionnaire list from the server, not from "questoes_ng", and keeps the entries
            // whose ID_QUESTIONARIO equals id.
            return BlobCache.LocalMachine
              .GetAndFetchLatest(id, () => {
                  var items = Questionarios()
                      .SelectMany(q => q.LISTA_QUESTIONARIO)
                      .Where(q => q.ID_QUESTIONARIO == id);
                  return items;
              });
        }

        IObservable<IList<VisitaPrestador>> VisitasPorPrestador(string idPrestador)
        {
            // The window covers today through five days later, for example a Monday through the
            // following Saturday. Both ends are sent as dd/MM/yyyy text.
            var today = DateTime.Today;
            var dataMin = today.AddDays(0);
            var dataMax = today.AddDays(5);
            var visitaPrestadorRequest = new Request.VisitaPrestadorDTO()
            {
                DT_INI_VISITA = String.Format("{0:dd/MM/yyyy}", dataMin), DT_FIM_VISITA = String.Format("{0:dd/MM/yyyy}", dataMax), ID_PRESTADOR = idPrestador
            };

            // FL_EMERGENCIAL is nullable and stays null when the flag is off, so it is left out of
            // the JSON entirely rather than sent as 0.
            if (FeatureFlags.Current.Emergencial)
            {
                visitaPrestadorRequest.FL_EMERGENCIAL = 2;
            }

            var visitaPrestador = ExecuteRequest<ListaVisitaPrestadorResponse>(new Request
            {
                COD_TRANSACAO = WebService.CallID.LISTA_VISITA,
                VISITA_PRESTADOR_DTO = visitaPrestadorRequest
            }.OnceObservable());

            // Do starts CheckTipoTarefaList without waiting for it. CombineLatest then calls
            // AjustarQuestionariosDasVisitas once both the visit list and the questionnaires have
            // produced a value.
            return visitaPrestador.Select(result => result.LISTA_VISITA_PRESTADOR)
                .Do(CheckTipoTarefaList)
                .CombineLatest(QuestionariosOuCache(), AjustarQuestionariosDasVisitas);
        }

        /// <summary>
        /// Finds visits that share a customer document and full address (CEP, number, complement,
        /// coordinates). Every group containing a DISTRIBUIDO visit is marked IsGroupedTask. At the
        /// first such group that mixes active and inactive visits, the scan stops, and every visit
        /// outside that group is set to AGUARDANDO_ATENDIMENTO_AGRUPADO. Example: A is active and B
        /// inactive at one address, with B DISTRIBUIDO, and C is elsewhere; A and B are marked
        /// grouped and C's status changes.
        /// </summary>
        public void SetGroupedTasks(IEnumerable<VisitaPrestador> lstVisitaPrestador)
        {
            var foundGroup = false;
            var listItems = new List<VisitaPrestador>();
            // The anonymous-type key compares all six members by value. Groups with a single visit
            // are dropped, so lone visits are never marked.
            var groupedItems = lstVisitaPrestador.ToList().GroupBy(group => new
                {
                    group.CHAMADO.CPFCNPJ, group.ENDERECO_VISITA.CEP, group.ENDERECO_VISITA.NUMERO, group.ENDERECO_VISITA.COMPLEMENTO,
                    group.ENDERECO_VISITA.NR_LATITUDE, group.ENDERECO_VISITA.NR_LONGITUDE
                })
                .Where(group => group.Count() > 1).ToList();
            foreach (var item in groupedItems)
            {
                // Selects the same visits that form this group. The static string.Equals treats
                // two nulls as equal, matching the key comparison GroupBy used.
                listItems = lstVisitaPrestador.Where(s => string.Equals(item.Key.CPFCNPJ, s.CHAMADO.CPFCNPJ) &&
                                                          string.Equals(item.Key.CEP, s.ENDERECO_VISITA.CEP) &&
                                                          string.Equals(item.Key.NUMERO, s.ENDERECO_VISITA.NUMERO) &&
                                                          string.Equals(item.Key.COMPLEMENTO, s.ENDERECO_VISITA.COMPLEMENTO) &&
                                                          item.Key.NR_LATITUDE == s.ENDERECO_VISITA.NR_LATITUDE &&
                                                          item.Key.NR_LONGITUDE == s.ENDERECO_VISITA.NR_LONGITUDE).ToList();

                if (listItems.Any(te => te.ID_STATUS_MOBILE == StatusMobile.DISTRIBUIDO))
                {
                    if (listItems != null && listItems.Count > 0)
                        listItems.ForEach(visita =>
                            {
                                visita.IsGroupedTask = true;
                            });
                    // The two checks together mean at least one active and at least one inactive
                    // visit.
                    if (!listItems.All(visita => !visita.IsChamadoAtivo()))
                    {
                        if (@listItems.Any(visita => !visita.IsChamadoAtivo()))
                        {
                            foundGroup = true;
                            break;
                        }
                    }
                }
            }
            // listItems holds the found group here, because foundGroup is only set right before
            // the break. The statuses are changed on the shared visit objects, so the caller's
            // list sees the change.
            if (foundGroup)
                foreach (var item in lstVisitaPrestador.ToList())
                {
                    // Matching is by ID_CHAMADO, so a visit outside the group that shares a ticket
                    // ID with a group member keeps its status.
                    if (!listItems.Exists(visita => visita.ID_CHAMADO == item.ID_CHAMADO))
                        item.ID_STATUS_MOBILE = StatusMobile.AGUARDANDO_ATENDIMENTO_AGRUPADO;
                }
        }

        /// <summary>
        /// Declared async void, so Do does not wait for it. Materials are fetched only when the
        /// "materiais" key is missing from the local cache, before the list is passed to the
        /// service's CheckTipoTarefaList.
        /// </summary>
        async void CheckTipoTarefaList(IList<VisitaPrestador> list)
        {
            var service = ((App)Application.Current).Service;
            var materiaisAusentes = false;
            try
            {
                // Akavache's GetObject reports a missing key with KeyNotFoundException; only that
                // case triggers the material download.
                await BlobCache.LocalMachine.GetObject<object>("materiais");
            }
            catch (KeyNotFoundException)
            {
                materiaisAusentes = true;
            }

            if (materiaisAusentes)
            {
                await service.GetMaterialsCached();
            }
            await service.CheckTipoTarefaList(list);
        }

        IObservable<IList<VisitaPrestador>> VisitasPorChamado(string idChamado)
        {
            // Same pipeline as VisitasPorPrestador, but filtered only by ID_CHAMADO, with no date
            // window or emergency flag.
            var visitaPrestador = ExecuteRequest<ListaVisitaPrestadorResponse>(new Request
            {
                COD_TRANSACAO = WebService.CallID.LISTA_VISITA,
                VISITA_PRESTADOR_DTO = new Request.VisitaPrestadorDTO { ID_CHAMADO = idChamado }
            }.OnceObservable());

            return visitaPrestador
                .Select(result => result.LISTA_VISITA_PRESTADOR)
                .Do(CheckTipoTarefaList)
                .CombineLatest(QuestionariosOuCache(), AjustarQuestionariosDasVisitas);
        }

        public IObservable<VisitaPrestador> RestaurarAnexosVisita(VisitaPrestador visita)
        {
            // AjustarQuestionariosDasVisitas returns the list it was given, so First yields this
            // same visit, with attachments restored or created if it is one of the current
            // technician's visits for today.
            return new List<VisitaPrestador> {visita}.OnceObservable().Do(CheckTipoTarefaList)
                .CombineLatest(QuestionariosOuCache(), AjustarQuestionariosDasVisitas)
                .Select(x => x.First());
        }

        /// <summary>
        /// Returns the full input list, while only the current technician's visits for today are
        /// regrouped and given attachments. Example: ten visits with three of them for this
        /// technician today; only those three are touched, and all ten are returned. It returns an
        /// empty list when no user is logged in.
        /// </summary>
        IList<VisitaPrestador> AjustarQuestionariosDasVisitas(IList<VisitaPrestador> visitas,
            IEnumerable<Questionario> questionarios)
        {
            var service = ((App)Application.Current).Service;
            var AppData = ((App)Application.Current).Data;

            if (AppData.CurrentUser == null) return new List<VisitaPrestador>();

            var cache = BlobCache.UserAccount;
            // ToDictionary throws on a duplicate ID_QUESTIONARIO. The error then leaves through
            // CombineLatest, and the constructor's Catch turns it into an empty list.
            var questoesDictionary = questionarios.ToDictionary(x => x.ID_QUESTIONARIO, x => x);
            var visitasHoje =
                (visitas?.Where(x => x?.ID_PRESTADOR_TECNICO == AppData.CurrentUser.ID_PRESTADOR_TECNICO))
                ?? new List<VisitaPrestador>();
            // visitasHoje is a lazy query that is re-run by Count, SetGroupedTasks, keys and the
            // loop. This works because SetGroupedTasks changes only status and IsGroupedTask, not
            // the technician or date this filter reads.
            visitasHoje = visitasHoje.Where(x => x.Date.Date == DateTime.Today.Date);

            Log($"{visitasHoje.Count()} itens hoje");
            SetGroupedTasks(visitasHoje);

            IDictionary<string, IDictionary<StatusMobile, AnexoVisita>> anexos;
            // Uses the same "anexos/" + ID_VISITA_TAKI key format that CacheVisita writes.
            var keys = visitasHoje.Select(x => "anexos/" + x.ID_VISITA_TAKI);

            try
            {
                // Blocks until the cache read finishes; running it on the thread pool keeps the
                // awaited continuation off the waiting thread. GetObjects returns only the keys it
                // finds, hence the ContainsKey check below. Any failure falls back to an empty
                // dictionary, so every visit starts with fresh attachments.
                anexos = Task.Run(async () =>
                {
                    return await cache.GetObjects<IDictionary<StatusMobile, AnexoVisita>>(keys)
                        .ToTask();
                }).Result;
            }
            catch (Exception e)
            {
                Log($"Exception {e}");
                anexos = new Dictionary<string, IDictionary<StatusMobile, AnexoVisita>>();
            }

            foreach (var visita in visitasHoje)
            {
                var key = "anexos/" + visita.ID_VISITA_TAKI;

                if (anexos.ContainsKey(key) && anexos[key] != null)
                {
                    Log($"Anexo em cache, restaurando");
                    visita.Anexos = anexos[key];
                }
                else
                {
                    visita.Anexos = new Dictionary<StatusMobile, AnexoVisita>();
                }

                Log("Anexo não encontrado no cache, criando");

                // Ensures an entry exists for each of these six statuses, keeping entries restored
                // from the cache. New entries get an empty Fotos list. Four statuses also get
                // Perguntas from the visit's matching questionnaire ID, while A_CAMINHO and
                // EM_ESPERA_NO_CLIENTE get none.
                foreach (var x in new[]
                               {
                                   StatusMobile.A_CAMINHO,
                                   StatusMobile.SERVICO_INICIADO,
                                   StatusMobile.SERVICO_FINALIZADO,
                                   StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO,
                                   StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE,
                                   StatusMobile.EM_ESPERA_NO_CLIENTE
                               })
                    try
                    {
                        // The try is per status. A questionnaire ID missing from the dictionary,
                        // or a null ID, skips only that status's entry, and the other statuses are
                        // still added.
                        if (visita.Anexos.ContainsKey(x)) continue;

                        var anexo = new AnexoVisita {Fotos = new ReactiveList<string>()};

                        if (x == StatusMobile.SERVICO_INICIADO)
                        {
                            anexo.Perguntas = questoesDictionary[visita.ID_QUESTIONARIO_PREVISITA];
                        }
                        else if (x == StatusMobile.SERVICO_FINALIZADO)
                        {
                            anexo.Perguntas = questoesDictionary[visita.ID_QUESTIONARIO_POSVISITA];
                        }
                        else if (x == StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE)
                        {
                            anexo.Perguntas = questoesDictionary[visita.ID_QUESTIONARIO_VISITAPERDIDA];
                        }
                        else if (x == StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO)
                        {
                            anexo.Perguntas = questoesDictionary[visita.ID_QUESTIONARIO_VISITAPERDIDA_DEFEITOPRODUTO];
                        }

                        visita.Anexos[x] = anexo;
                    }
                    catch (Exception e)
                    {
                        Log($"Exception {e}");
                    }

                // Writes the attachments back without waiting, for every visit of today, including
                // those just restored from the cache.
                Task.Run(async () => { await CacheVisita(visita); });
            }

            return visitas;
        }

        /// <summary>
        /// CombineLatest emits no Stats until all six parts have produced a value, then emits again
        /// whenever any part changes. Tecnicos needs a network reply, so the first Stats waits for
        /// LISTA_TECNICOS.
        /// </summary>
        public IObservable<Stats> CalculaHome(IObservable<PrestadorTecnico> tecnicoObservable, IObservable<IList<VisitaPrestador>> visitas = null)
        {
            var todosTecnicos = tecnicoObservable.Where(x => x != null);
            var aDistribuir = CalculaChamadosADistribuir(todosTecnicos, visitas);
            var todosAtivos = CalculaChamadosAtivosPorTecnico(visitas);
            // Today's active count for the logged-in technician, or 0 if they have none. Example:
            // c["T1"] = {0:2, 1:1, ...} gives 2.
            var ativos = todosTecnicos.CombineLatest(todosAtivos, (t, c) => c.ContainsKey(t.ID_PRESTADOR_TECNICO) ? c[t.ID_PRESTADOR_TECNICO][0] : 0);
            var emAndamento = ChamadoEmAndamento(todosTecnicos, visitas);
            var proximo = ProximoChamado(todosTecnicos, visitas);
            // Each technician emission triggers a new LISTA_TECNICOS request through SelectMany.
            var tecnicos = ListaTecnicos(todosTecnicos.Select(x => x.ID_PRESTADOR));

            return aDistribuir.CombineLatest(todosAtivos, ativos, emAndamento, tecnicos, proximo, (aDistribuir, todosAtivos, ativos, emAndamento, tecnicos, proximo) => new Stats
            {
                ChamadosADistribuir = aDistribuir,
                ChamadosAtivosPorTecnico = todosAtivos,
                ChamadosAtivos = ativos,
                ChamadoEmAndamento = emAndamento,
                Tecnicos = tecnicos,
                ProximoChamado = proximo
            });
        }

        IObservable<VisitaPrestador> ProximoChamado(IObservable<PrestadorTecnico> tecnicoObservable, IObservable<IList<VisitaPrestador>> visitasObservable)
        {
            // Picks today's DISTRIBUIDO visit of this technician with the earliest HORA_INICIO, or
            // null if there is none. "08:30" parses to 8 h 30 min and sorts before "14:00". A
            // value TimeSpan.Parse cannot read throws FormatException inside the selector, which
            // ends the stream with an error.
            return tecnicoObservable.Where(x => x != null).CombineLatest(visitasObservable, (tecnico, visitas) =>
            {
                var filterVisitas = visitas.Where(visita =>
                {
                    if (visita.ID_PRESTADOR_TECNICO != tecnico.ID_PRESTADOR_TECNICO) return false;
                    if (visita.Date.Date != DateTime.Today.Date) return false;
                    if (string.IsNullOrEmpty(visita.HORA_INICIO)) return false;

                    if (visita.ID_STATUS_MOBILE == StatusMobile.DISTRIBUIDO)
                    {
                        return true;
                    }
                    return false;
                });
                var firstOrDefault =
                    filterVisitas.OrderBy(x => TimeSpan.Parse(x.HORA_INICIO))
                        .FirstOrDefault();
                return firstOrDefault;
            });
        }

        IObservable<VisitaPrestador> ChamadoEmAndamento(IObservable<PrestadorTecnico> tecnicoObservable, IObservable<IList<VisitaPrestador>> visitasObservable)
        {
            // Takes the first match in list order, not by time: today's visit of this technician
            // that is A_CAMINHO, EM_ESPERA_NO_CLIENTE or SERVICO_INICIADO. Returns null if none
            // matches.
            return tecnicoObservable.Where(x => x != null).CombineLatest(visitasObservable, (tecnico, visitas) => visitas.FirstOrDefault(visita => {
                if (visita.ID_PRESTADOR_TECNICO != tecnico.ID_PRESTADOR_TECNICO) return false;
                if (visita.Date.Date != DateTime.Today.Date) return false;

                if (visita.ID_STATUS_MOBILE == StatusMobile.A_CAMINHO || visita.ID_STATUS_MOBILE == StatusMobile.EM_ESPERA_NO_CLIENTE 
                || visita.ID_STATUS_MOBILE == StatusMobile.SERVICO_INICIADO)
                    return true;
                return false;
            }));
        }

        IObservable<Dictionary<int, int>> CalculaChamadosADistribuir(IObservable<PrestadorTecnico> tecnicoObservable, IObservable<IList<VisitaPrestador>> visitasObservable)
        {
            // Counts A_DISTRIBUIR visits per day across the whole list, not only this
            // technician's, and only when ID_PERFIL_TECNICO is "1". Other profiles get an empty
            // dictionary.
            return tecnicoObservable.CombineLatest(visitasObservable, (tecnico, v) => {
                var chamadosADistribuirPerDay = new Dictionary<int, int>();
                if (tecnico.ID_PERFIL_TECNICO == "1")
                {
                    foreach (VisitaPrestador visita in v)
                    {
                        // Days truncates to whole days from today's midnight, for example today
                        // 15:00 gives 0 and tomorrow 09:00 gives 1.
                        int index = (int)(visita.Date - DateTime.Today).Days;
                        if (visita.ID_STATUS_MOBILE == StatusMobile.A_DISTRIBUIR)
                        {
                            int value = 0;
                            if (chamadosADistribuirPerDay.ContainsKey(index))
                            {
                                value = chamadosADistribuirPerDay[index];
                            }

                            chamadosADistribuirPerDay[index] = value + 1;
                        }
                    }
                }
                return chamadosADistribuirPerDay;
            });
        }

        IObservable<Dictionary<string, Dictionary<int, int>>> CalculaChamadosAtivosPorTecnico(IObservable<IList<VisitaPrestador>> visitas)
        {
            // Builds, for each ID_PRESTADOR_TECNICO, a count of active visits per day offset.
            // Visits that are not active or have no technician ID are skipped. Example: two active
            // today and one in two days for "T1" gives {0:2, 1:0, 2:1, 3:0, 4:0}.
            return visitas.Select(v => {
                var chamadosADistribuirPerDay = new Dictionary<string, Dictionary<int, int>>();

                foreach (VisitaPrestador visita in v)
                {  
                    bool visit = visita.IsChamadoAtivo();
                    var idPrestadorTecnico = visita.ID_PRESTADOR_TECNICO;
                    int index = (int)(visita.Date - DateTime.Today).Days;

                    if (visit && !String.IsNullOrEmpty(idPrestadorTecnico))
                    {
                        int value = 0;

                        if(!chamadosADistribuirPerDay.ContainsKey(idPrestadorTecnico))
                        {
                            // Days 0 to 4 are pre-filled with zero so readers such as the [0]
                            // lookup in CalculaHome find a key. Other offsets, such as day 5 from
                            // the fetch window, are added only when a visit falls on them.
                            chamadosADistribuirPerDay[idPrestadorTecnico] = new Dictionary<int, int>
                            {
                                { 0,0 },
                                { 1,0 },
                                { 2,0 },
                                { 3,0 },
                                { 4,0 },
                            };
                        }

                        var d = chamadosADistribuirPerDay[idPrestadorTecnico];
                        
                        if (d.ContainsKey(index))
                        {
                            value = d[index];
                        }

                        d[index] = value + 1;

                    }
                }

                return chamadosADistribuirPerDay;
            });
        }

        public IObservable<IList<PrestadorTecnico>> ListaTecnicos(IObservable<string> idPrestadorObservable)
        {
            // Each ID_PRESTADOR emitted triggers one request for that provider's technicians with
            // FL_ATIVO = 1.
            return idPrestadorObservable.SelectMany(idPrestador =>
            {
                var request = ExecuteRequest<ListaPrestadorTecnicoResponse>(new Request
                {
                    COD_TRANSACAO = WebService.CallID.LISTA_TECNICOS,
                    TECNICO = new LORRERA.Services.Responses.PrestadorTecnico { ID_PRESTADOR = idPrestador, FL_ATIVO = 1 }
                }.OnceObservable());
                return request.Select(x => x.LISTA_PRESTADOR_TECNICO);
            });
        }

        /// <summary>
        /// Servidor para manter em cache os anexos da visita, pois eles não são salvos no servidor.
        /// Eles serão utilizados para sincronizar a lista de visitas em Restaurar Anexos da Visita.
        /// </summary>
        /// <returns>The visita.</returns>
        /// <param name="visita">Visita.</param>
        public async Task CacheVisita(VisitaPrestador visita)
        {
            // Returns early for a null visit or one without ID_VISITA_TAKI, since those have no
            // cache key.
            if (visita == null || String.IsNullOrEmpty(visita?.ID_VISITA_TAKI)) return;
            Log("Salvando anexos da visita...");
            var cache = BlobCache.UserAccount;
            var key = "anexos/" +visita.ID_VISITA_TAKI;

            try
            {
                // A copy of Anexos is stored under the key that AjustarQuestionariosDasVisitas
                // reads. Null Anexos stores null, which that method treats as absent. Failures are
                // swallowed, so callers never see an exception.
                await cache.InsertObject<IDictionary<StatusMobile, AnexoVisita>>(key, visita.Anexos?.ToDictionary(x => x.Key, x => x.Value));
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// One client is shared by every request. Authorization is set per message, so there is no
        /// shared default header to keep in step.
        /// </summary>
        static HttpClient _httpClient = CustomHttpClient.HttpClient();
        static readonly int _maxRetryAttempts = 3;
        static readonly TimeSpan _pauseBetweenFailures = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Retries any exception up to three more times, two seconds apart, so there are at most
        /// four attempts and about six seconds of waiting. The alert fires with retry count 3, that
        /// is, before the last attempt rather than after it fails.
        /// </summary>
        static readonly AsyncRetryPolicy _retryPolicy =
          Policy
			  .Handle<Exception>()
			  .WaitAndRetryAsync(_maxRetryAttempts, _ => _pauseBetweenFailures, async (ex, ts, count, context) =>
			  {
				  if (count == _maxRetryAttempts)
				  {
					  await CustomTabBarPage.DisplayAlert(ex);
				  }
			  });

        static readonly IScheduler ServiceScheduler = new EventLoopScheduler();

        /// <summary>
        /// Properties left null are omitted from the request JSON. Value-type properties such as
        /// COD_TRANSACAO are always written.
        /// </summary>
        static readonly JsonSerializerSettings JSONSettings = new JsonSerializerSettings
        {
            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
        };

        // REQUEST DATA

        public class Request
        {
            /// <summary>
            /// Newtonsoft writes these property names as the JSON keys, so renaming a property
            /// changes what the server receives.
            /// </summary>
            public class Img
            {
                public string ID_PRESTADOR_TECNICO { get; set; }
                public string DS_IMAGEM_BASE64 { get; set; }
                public string HASH_MD5 { get; set; }
                public string ID_VISITA_TAKI { get; set; }
                public string ID_STATUS { get; set; }
                public string NM_ARQUIVO { get; set; }
            }

            public class ItemListaVisita
            {
                public string ID_VISITA_TAKI { get; set; }
                public string ID_PRESTADOR_TECNICO { get; set; }
                public int NR_ORDEM_VISITA { get; set; }
                public string HORA_INICIO { get; set; }
            }

            /// <summary>
            /// The nullable properties drop out of the JSON when unset. ID_STATUS_MOBILE is not
            /// nullable and is always written, with its default value if unset.
            /// </summary>
            public class VisitaPrestadorDTO
            {
                public string ID_VISITA_TAKI { get; set; }
                public string DT_INI_VISITA { get; set; }
                public string DT_FIM_VISITA { get; set; }
                public string ID_PRESTADOR { get; set; }

                public string ID_CHAMADO { get; set; }
                public int? FL_EMERGENCIAL { get; set; }

                public string ID_PRESTADOR_TECNICO { get; set; }
                public StatusMobile ID_STATUS_MOBILE { get; set; }
                public DateTime? DATA_STATUS_MOBILE { get; set; }
                public int? NR_ORDEM_VISITA { get; set; }
                public string DS_MOTIVO { get; set; }
                public string ID_TIPODEFEITOVISITAPERDIDA { get; set; }
                public string ID_CENTRAL_TIPO_STATUS_MOTIVO { get; set; }

                public string ID_VISITA { get; set; }

                public string ID_QUESTIONARIO { get; set; }
                public IList<RespostaQuestao> RESPOSTA { get; set; }
                public string TIPO_QUESTIONARIO { get; set; }
                public Negociacao NEGOCIACAO { get; set; }

                public class Negociacao
                {
                    public string VL_VISITA { get; set; }
                    public string QT_KM { get; set; }
                    public string VL_KM { get; set; }
                    public string VL_ADICIONAL { get; set; }
                    public string ID_VISITA_PERIODO { get; set; }
                    public string DT_VISITA { get; set; }
                    public string DS_OBS { get; set; }
                }
            }

            public WebService.CallID COD_TRANSACAO { get; set; }
            public IList<TipoValorAdicionalResponse.Item> LISTA_NEGOCIACAO_ADICIONAL { get; set; }
            public Img IMG_VISITA { get; set; }
            public List<ItemListaVisita> LST_VISITA_PRESTADOR { get; set; }
            public PrestadorTecnico TECNICO { get; set; }
            public VisitaPrestadorDTO VISITA_PRESTADOR_DTO { get; set; }
            public string CD_TOKEN { get; set; }
            public string DS_IMAGEM_BASE64 { get; set; }
            public string DS_LOGIN { get; set; }
            public string DS_NEWSENHA { get; set; }
            public string DS_SENHA { get; set; }
            public string DS_TOKEN { get; set; }
            public string HASH_MD5 { get; set; }
            public string ID_STATUS { get; set; }
            public string ID_VISITA_TAKI { get; set; }
            public string NR_CEP { get; set; }
            public string NR_CNPJ { get; set; }
            public string NR_CPF { get; set; }
            public string TOKEN { get; set; }
            /// <summary>
            /// Internal setters still allow the object initializers in this class to set these
            /// properties, and the public getters are what Newtonsoft serializes.
            /// </summary>
            public string DS_OBS { get; internal set; }
            public string ID_VISITA { get; internal set; }
            public VisitaPrestador.Tarefa TAREFA { get; set; }
            public VisitaPrestador.Material MATERIAL { get; set; }
            public VisitaPrestador.TarefaImagemArquivo IMAGEM_TAREFA { get; set; }
            public WebService.LocationRouting ORIGEM { get; set; }
        }

        /// <summary>
        /// ExecuteRequest creates one RequestLogger per call. Its timer covers the span from
        /// SetRequest to the end of deserialization.
        /// </summary>
        class RequestLogger
        {
            Stopwatch timer;
            WebService.CallID id;
            string cpf;
            string identifier;

            internal Request SetRequest(Request request)
            {
                // Needs to be started here, due to .Throttle
                timer = Stopwatch.StartNew();
                id = request.COD_TRANSACAO;
                // Most requests carry no TECNICO, hence the null-conditional and the empty-string
                // default.
                cpf = request.TECNICO?.NR_CPF ?? "";
                var AppData = ((App)Application.Current).Data;
                identifier = "N/A";
                if (AppData.CurrentUser != null && AppData.CurrentUser.NR_CPF != null)
                {
                    identifier = AppData.CurrentUser.NR_CPF;
                }
                return request;
            }

            internal void StopTimerAndLog()
            {
                timer.Stop();
            }
        }

        static void Log(string text)
        {
            // Debug.WriteLine only produces output in builds compiled with DEBUG defined.
            System.Diagnostics.Debug.WriteLine(text);
        }

        /// <summary>
        /// Read on every request, so a change of environment applies to the next request.
        /// </summary>
        public static Url BASE_ADDRESS => WebService.Environment.Current.BaseAddress;

        static string RequestToString(Request request)
        {
            // A Request that sets only COD_TRANSACAO becomes "transacao={...}" holding only that
            // field.
            var requestText = JsonConvert.SerializeObject(request, JSONSettings);

            return $"transacao={requestText}";
        }

        public static async Task<string> GetOrRefreshOAuthToken()
        {
            // A refresh happens only after the token was set to InvalidToken, as DoRequestAsync
            // does on 401 or 403. The stored expiry time is not checked here.
            if (Settings.OAuthToken == Settings.InvalidToken)
            {
                await WebService.LoginInAPI();
            }
            return Settings.OAuthToken.Item1;
        }

        static private async Task<string> DoRequestAsync(byte[] bytes)
        {
            // A failure the retries do not get past also ends as "{}", which callers take as an
            // empty answer.
            return (await _retryPolicy.ExecuteAndCaptureAsync(async () =>
            {
                // The decoded body is used only for the request log below.
                var content = Encoding.UTF8.GetString(bytes, 0, bytes.Length);

                string result;
                using (var form = new ByteArrayContent(bytes))
                {
                    form.Headers.Add("Content-type", "application/x-www-form-urlencoded");
                    try
                    {
                        // The offline check runs inside the try, before any token or HTTP work,
                        // and ends the attempt with "{}".
                        if (AppData.Service.CurrentConnectionState == ConnectionState.Offline)
                        {
                            return @"{}";
                        }

                        var token = await GetOrRefreshOAuthToken();
                        // The bearer token is set on this request only, so only the current
                        // bearer token is sent.
                        var message = new HttpRequestMessage(HttpMethod.Post, BASE_ADDRESS.ToString()) { Content = form };
                        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                        var response = await _httpClient.SendAsync(message);
						// Clearing both stored tokens before throwing sends the next request
						// through LoginInAPI in GetOrRefreshOAuthToken.
						if (response.StatusCode == System.Net.HttpStatusCode.Forbidden
							|| response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
						{
							result = await response.Content.ReadAsStringAsync();
							Settings.Token = string.Empty;
							Settings.OAuthToken = Settings.InvalidToken;
							throw new TokenCanceledException();
						}

                        result = await response.Content.ReadAsStringAsync();

                        // The log keeps at most 1024 characters. A body containing "%7B" is
                        // URL-decoded first, so the SENHA and TOKEN checks see the readable JSON,
                        // and such bodies are replaced entirely before logging.
                        var shorten = content.Length <= 1024 ? content : content.Substring(0, 1024);
                        var resultShorten = result.Length <= 1024 ? result : result.Substring(0, 1024);
                        if (shorten.Contains("%7B"))
                        {
                            shorten = System.Net.WebUtility.UrlDecode(shorten);
                        }
                        if (shorten.Contains("SENHA") || shorten.Contains("TOKEN"))
                        {
                            shorten = "transacao=***";
                        }
                        Logger.I("REQUEST", $"POST:" + shorten);
                    }
                    catch (Exception ex)
                    {
                        // A timeout or a refused token is turned into "{}" after its alert is
                        // shown, so it does not trigger a retry, and Deserialize then receives an
                        // empty object. Any other failure, such as a refused connection, goes to the
                        // retry policy.
                        if (ex is TaskCanceledException)
                        {
                            LORRERA.Helpers.TimeoutAlert.GetInstance().ShowDialog();
                        }
                        else if (ex is TokenCanceledException)
                        {
                            Settings.Token = string.Empty;
                            LORRERA.Helpers.TokenAlert.GetInstance().ShowDialog();
                        }
                        else
                        {
                            throw;
                        }
						// Reached only for a timeout or a refused token, after the alert; other
						// exceptions have already been rethrown.
						result = @"{}";
                    }
                }

                return result;
            })).Result ?? @"{}";
        }

        static T Deserialize<T>(string content)
        {
            // All response parsing, including of the "{}" fallbacks, goes through
            // APIStatus.GetResult.
            var res = APIStatus.GetResult<T>(content);
            return res;
        }

        public static IObservable<T> ExecuteRequest<T>(IObservable<Request> request)
        {
            // One logger is shared by every Request the input emits; a second emission restarts
            // the same timer.
            var logger = new RequestLogger();
            // Each Request is recorded, serialized, URL-encoded into bytes, posted, and parsed
            // into T. SubscribeOn moves the subscription work off the caller's thread, and results
            // arrive on whatever thread the HTTP continuation uses, so UI consumers need their own
            // ObserveOn.
            var result = request
                .Select(logger.SetRequest) // for logging
                .Select(RequestToString)
                .Select(RequestHelpers.ToUrlEncodedString)
                .SelectMany(x => DoRequestAsync(x).ToObservable())
                .Select(Deserialize<T>)
                .Do(_ => logger.StopTimerAndLog()) // stop timer
                .SubscribeOn(RxApp.TaskpoolScheduler);

            return result;
        }
    }
}
