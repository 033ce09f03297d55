/*
 * Wraps each backend operation in a method that builds a JSONServices.Request. The method either
 * awaits the request through Call, which turns its one-shot observable into a Task, or passes it
 * to Send, which first checks CurrentConnectionState and the RequestConfig to decide whether to
 * post now or hand the serialised JSON to the app's SyncManager. The constructor sets
 * CurrentConnectionState once; after that it changes only when UpdateConnectionState runs or the
 * setter is called, so offline decisions use the last refreshed value. Visit-scoped calls start
 * from the Visita helper, and Geofence, Tarefa and Material each add one more field. Some reads
 * are cached locally: lists in Akavache's LocalMachine for a day, and visit lists through
 * CacheManager by technician and date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading.Tasks;
using Akavache;
using LORRERA.API;
using LORRERA.API.Models;
using LORRERA.Services.Responses;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using ReactiveUI;
using Xamarin.Forms;
using static LORRERA.Services.JSONServices;
using static LORRERA.Services.Responses.VisitaPrestador;

namespace LORRERA.Services
{
    /// <summary>
    /// The LORRERA backend. Every call is a JSONServices.Request named by its CallID, posted as
    /// transacao=&lt;json&gt; to Environment.Current.BaseAddress and read back from the
    /// {success, error, data, apiStatus} envelope.
    /// </summary>
    public class WebService : ReactiveObject
    {
        /// <summary>
        /// In this class only LoginInAPI's own HttpClient reads this; the field is public and
        /// static, so a change applies to every later login.
        /// </summary>
        public static TimeSpan TIMEOUT = TimeSpan.FromSeconds(60);

        /// <summary>
        /// StringEnumConverter makes Json.NET write each CallID by name instead of number, so the
        /// server sees the names and not their order; renaming a member changes what the request
        /// says.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum CallID
        {
            LOGIN_API, CONSULTA_TECNICO_V2, LOGIN_TECNICO, INCLUIR_OBS, ATUALIZA_DADOS_TECNICO, QUESTIONARIOS, LISTA_VISITA, LISTA_TECNICOS,
            ATUALIZA_STATUS_VISITA, ALTERA_DADOS_VISITA, CHECKLIST_AGENDAMENTO, LISTA_MATERIAIS, NOTIFICACAO_LISTA, NOTIFICACAO_MARCAR_LIDA,
            NOTIFICACAO_ENVIAR, ENVIA_CHECKLIST, ENVIA_FOTO, CADASTRO_TECNICO, ENVIA_IMAGEM_PERFIL, LISTA_MOTIVO_TAREFA, PRESTADOR_AUSENCIA,
            MARCAR_PRESTADOR_AUSENTE, DESMARCAR_PRESTADOR_AUSENTE, ADICIONA_TAREFA, REMOVE_TAREFA, EDITA_TAREFA, ADICIONA_TAREFA_IMAGEM,
            REMOVE_TAREFA_IMAGEM, ADICIONA_MATERIAL, REMOVE_MATERIAL, EDITA_MATERIAL, SOLICITA_SMS, VALIDA_SMS, ALTERA_SENHA,
            ALTERA_SENHA_SMS, CONSULTA_CEP, REMOVER_USUARIO, ACEITAR_VISITA_NEGOCIADA, ESTIMAR_PEDAGIO, LISTA_VALORES_ADICIONAIS,
            LISTA_TIPO_TAREFA, LISTA_FOTOS_AGENDAMENTO, COMENTARIO_FOTO_AGENDAMENTO, ATUALIZA_ORDEM, CONFIRMA_AGENDA,
            ENTROU_GEOLOCALIZACAO, SAIU_GEOLOCALIZACAO, ROTA_DO_DIA, ROTA_POR_UUID, LOCALIZACAO_ENDERECO, GERAR_ROTA, ENVIA_VIDEO,
            CONCLUI_VIDEO, ENVIA_FOTO_PRESTADOR
        }

        public enum StatusTecnico { Inexistente, Cadastrado, AguardandoConfirmacao }

        public class Environment
        {
            /// <summary>
            /// The LORRERA_API environment variable is used when set, otherwise a built-in default.
            /// Trailing slashes are trimmed and exactly one is added back, so "host" and "host/"
            /// both produce "host/api".
            /// </summary>
            static readonly string Api = (System.Environment.GetEnvironmentVariable("LORRERA_API") ?? "http://127.0.0.1:5080/").TrimEnd('/') + "/";
            public static readonly Environment Production = new Environment { BaseAddress = Api + "api", TicketURL = Api + "ticket" };
            public static readonly Environment Homologation = new Environment { BaseAddress = Api + "hml/api", TicketURL = Api + "hml/ticket" };
            /// <summary>
            /// Evaluated on every read, so toggling Settings.UseDevEnvironment redirects later
            /// calls without a restart.
            /// </summary>
            public static Environment Current => Settings.UseDevEnvironment ? Homologation : Production;
            public string BaseAddress { get; private set; }
            public string TicketURL { get; private set; }
        }

        public class LocationRouting { public double lat { get; set; } public double lng { get; set; } }
        public class LocationDTO { public string label { get; set; } public LocationRouting latLng { get; set; } }
        public class AddressRoute
        {
            public string address { get; set; }
            public string number { get; set; }
            public string neighborhood { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public string full_address { get; set; }
            public LocationRouting latLng { get; set; }
            /// <summary>
            /// Rebuilt on each read from full_address and latLng; JsonIgnore keeps it out of
            /// serialised output.
            /// </summary>
            [JsonIgnore] public LocationDTO location => new LocationDTO { label = full_address, latLng = latLng };
        }
        public class CurrentRoute
        {
            public string uuid { get; set; }
            public string status { get; set; }
            public DateTime date { get; set; }
            public AddressRoute origin { get; set; }
        }
        public class GeneralInfoRoute
        {
            public CurrentRoute currentRoute { get; set; }
            public AddressRoute providerAddress { get; set; }
            public AddressRoute technicianAddress { get; set; }
            public List<AddressRoute> lastLocations { get; set; }
        }

        /// <summary>The reply of the calls whose data the other response classes don't hold.</summary>
        public class DataResponse<T> : BasicResponse { public T DADOS { get; set; } }

        /// <summary>
        /// Starts as WiFi, but the constructor overwrites it at once through UpdateConnectionState.
        /// </summary>
        ConnectionState _CurrentConnectionState = ConnectionState.WiFi;
        public ConnectionState CurrentConnectionState
        {
            get => _CurrentConnectionState;
            // RaiseAndSetIfChanged notifies only when the value actually differs, so observers see
            // each transition once.
            set => this.RaiseAndSetIfChanged(ref _CurrentConnectionState, value);
        }

        bool _IsProxiedServerOffline;
        public bool IsProxiedServerOffline
        {
            get => _IsProxiedServerOffline;
            set => this.RaiseAndSetIfChanged(ref _IsProxiedServerOffline, value);
        }

        public WebService()
        {
            UpdateConnectionState();
        }

        static App CurrentApp => Application.Current as App;
        /// <summary>
        /// When Application.Current is not an App, both of these are null, and Send then reports
        /// ConnectionError instead of caching.
        /// </summary>
        static SyncManager Sync => CurrentApp?.CurrentSyncManaer;

        /// <summary>
        /// Offline wins whenever IsConnected is false. Otherwise WiFi anywhere among the active
        /// connection types counts as WiFi, even if cellular is also up; anything else is Cellular.
        /// </summary>
        public void UpdateConnectionState()
        {
            var connectivity = CrossConnectivity.Current;
            CurrentConnectionState = !connectivity.IsConnected ? ConnectionState.Offline
                : connectivity.ConnectionTypes.Contains(ConnectionType.WiFi) ? ConnectionState.WiFi : ConnectionState.Cellular;
        }

        /// <summary>Logs the app into the API and keeps its OAuth token in Settings.</summary>
        public static async Task LoginInAPI()
        {
            // Every exception is caught and only logged, so the task completes normally and
            // Settings keep their previous token values.
            try
            {
                // The body is form-encoded by hand: the serialised request is escaped with
                // EscapeDataString and prefixed with transacao=, matching the header added below.
                var body = Encoding.UTF8.GetBytes("transacao=" + Uri.EscapeDataString(JsonConvert.SerializeObject(new Request { COD_TRANSACAO = CallID.LOGIN_API })));
                using (var client = new HttpClient { Timeout = TIMEOUT })
                using (var content = new ByteArrayContent(body))
                {
                    content.Headers.Add("Content-type", "application/x-www-form-urlencoded");
                    var response = await client.PostAsync(Environment.Current.BaseAddress, content);
                    var token = APIStatus.GetResult<TokenResponse>(await response.Content.ReadAsStringAsync());
                    // A reply without an access token leaves both settings as they were.
                    if (token?.AccessToken == null) return;
                    Settings.Token = token.AccessToken;
                    // The expiry is stored as an absolute local time: ExpiresIn 3600 received at
                    // 10:00 gives 11:00.
                    Settings.OAuthToken = Tuple.Create(token.AccessToken, DateTime.Now.AddSeconds(token.ExpiresIn));
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine($"LoginInAPI: {e.Message}");
            }
        }

        /// <summary>
        /// Call itself does not check CurrentConnectionState; only methods that go through Send
        /// branch on connectivity.
        /// </summary>
        static Task<T> Call<T>(Request request) => ExecuteRequest<T>(request.OnceObservable()).ToTask();

        /// <summary>
        /// The status argument overrides the visit's own ID_STATUS_MOBILE only when it is given;
        /// ID_VISITA_TAKI is set both at the top level and inside the DTO.
        /// </summary>
        static Request Visita(CallID id, VisitaPrestador visita, StatusMobile? status = null) => new Request
        {
            COD_TRANSACAO = id,
            ID_VISITA_TAKI = visita.ID_VISITA_TAKI,
            VISITA_PRESTADOR_DTO = new Request.VisitaPrestadorDTO
            {
                ID_VISITA_TAKI = visita.ID_VISITA_TAKI,
                ID_CHAMADO = visita.ID_CHAMADO,
                ID_PRESTADOR_TECNICO = visita.ID_PRESTADOR_TECNICO,
                ID_STATUS_MOBILE = status ?? visita.ID_STATUS_MOBILE
            }
        };

        /// <summary>
        /// Sends the request now, or, when offline and the config allows it, keeps it in the sync
        /// queue to be replayed later; so too a photo off WiFi when photos go only on WiFi.
        /// </summary>
        async Task<RequestResult<T>> Send<T>(Request request, RequestConfig config, CacheRequestType type, VisitaPrestador visita = null) where T : BasicResponse
        {
            // Serialised up front so the same JSON string can go to the sync queue and also into
            // CachedRequest.
            var json = JsonConvert.SerializeObject(request);
            // Three cases skip the network: offline, under any config; CacheIfMobileOrOffline when
            // not on WiFi; and a Photo sent ThruSyncManager when UploadPhotosOnlyOnWiFi is on and
            // there is no WiFi. For example, a photo sent on Cellular with that setting falls
            // under the third case.
            if (CurrentConnectionState == ConnectionState.Offline || (config == RequestConfig.CacheIfMobileOrOffline && CurrentConnectionState != ConnectionState.WiFi)
                || (config == RequestConfig.ThruSyncManager && type == CacheRequestType.Photo && Settings.UploadPhotosOnlyOnWiFi && CurrentConnectionState != ConnectionState.WiFi))
            {
                // OnlyOnline and NeedsWiFi never cache. They, and any request made when no
                // SyncManager is reachable, return ConnectionError with no Result.
                if (config == RequestConfig.OnlyOnline || config == RequestConfig.NeedsWiFi || Sync == null)
                    return new RequestResult<T> { State = RequestResultState.ConnectionError };
                // Schedule confirmations take their own cache entry point; every other type goes
                // to CacheRequest along with the visit.
                if (type == CacheRequestType.ScheduleConfirm)
                    await Sync.CacheRequestScheduleConfirm(json);
                else
                    await Sync.CacheRequest(json, type, visita);
                return new RequestResult<T> { State = RequestResultState.Cached, CachedRequest = json };
            }
            // A null reply counts as ConnectionError. Only MessageCode 1 is Completed; any other
            // code is ServerError, with Result still set so callers can read it.
            var result = await Call<T>(request);
            return new RequestResult<T>
            {
                State = result == null ? RequestResultState.ConnectionError : result.MessageCode == 1 ? RequestResultState.Completed : RequestResultState.ServerError,
                Result = result
            };
        }

        /// <summary>
        /// Deserialises cached JSON and sends it again as a Document, whatever type it was cached
        /// under. If the config allows caching and the device is still offline, the replay is
        /// cached again.
        /// </summary>
        public async Task<RequestResult<T>> ReplayRequest<T>(string request, RequestConfig config) where T : BasicResponse
        {
            return await Send<T>(JsonConvert.DeserializeObject<Request>(request), config, CacheRequestType.Document);
        }

        // Account

        public IObservable<StatusTecnico> ConsultaTecnico(string cpf) => JSONServices.Current.ConsultaTecnico(cpf);

        /// <summary>
        /// Stores the OAuth token only when the reply carries one; unlike LoginInAPI, it does not
        /// set Settings.Token.
        /// </summary>
        public async Task<TecnicoResponse> LoginTecnico(string cpf, string senha, bool silent = false)
        {
            var response = await Call<TecnicoResponse>(new Request { COD_TRANSACAO = CallID.LOGIN_TECNICO, DS_LOGIN = cpf, DS_SENHA = senha });
            if (response?.ACCESS_TOKEN?.AccessToken != null)
                Settings.OAuthToken = Tuple.Create(response.ACCESS_TOKEN.AccessToken, DateTime.Now.AddSeconds(response.ACCESS_TOKEN.ExpiresIn));
            return response;
        }

        public Task<CadastroResponse> CadastroTecnico(PrestadorTecnico tecnico) =>
            Call<CadastroResponse>(new Request { COD_TRANSACAO = CallID.CADASTRO_TECNICO, TECNICO = tecnico });

        public Task<BasicResponse> EnviarImagemPerfil(string idPrestadorTecnico, string base64) =>
            Call<BasicResponse>(new Request { COD_TRANSACAO = CallID.ENVIA_IMAGEM_PERFIL, TECNICO = new PrestadorTecnico { ID_PRESTADOR_TECNICO = idPrestadorTecnico }, DS_IMAGEM_BASE64 = base64 });

        public Task<CEPResponse> ConsultaCEP(string cep) => Call<CEPResponse>(new Request { COD_TRANSACAO = CallID.CONSULTA_CEP, NR_CEP = cep });

        /// <summary>
        /// Returns a plain Task, so the server's reply is discarded.
        /// </summary>
        public Task SolicitaSMS(string cpf) => Call<BasicResponse>(new Request { COD_TRANSACAO = CallID.SOLICITA_SMS, NR_CPF = cpf });

        public Task<BasicResponse> ValidaSMS(string cpf, string token) =>
            Call<BasicResponse>(new Request { COD_TRANSACAO = CallID.VALIDA_SMS, NR_CPF = cpf, CD_TOKEN = token });

        public Task<BasicResponse> AlteraSenhaViaSMS(string cpf, string token, string senha) =>
            Call<BasicResponse>(new Request { COD_TRANSACAO = CallID.ALTERA_SENHA_SMS, NR_CPF = cpf, CD_TOKEN = token, DS_NEWSENHA = senha });

        public Task<BasicResponse> AlteraSenha(string login, string senha, string novaSenha, string token) =>
            Call<BasicResponse>(new Request { COD_TRANSACAO = CallID.ALTERA_SENHA, DS_LOGIN = login, DS_SENHA = senha, DS_NEWSENHA = novaSenha, CD_TOKEN = token });

        public Task<BasicResponse> DoRemoveUserRequest() =>
            Call<BasicResponse>(new Request { COD_TRANSACAO = CallID.REMOVER_USUARIO, TECNICO = CurrentApp?.Data?.CurrentUser });

        /// <summary>
        /// Replaces the current user's absence list only on MessageCode 1. A success without
        /// TECNICO or without a list empties it; a failure, or no logged-in user, leaves it
        /// unchanged.
        /// </summary>
        public async Task GetPrestadorAutente(string idPrestador)
        {
            var response = await Call<TecnicoResponse>(new Request { COD_TRANSACAO = CallID.PRESTADOR_AUSENCIA, TECNICO = new PrestadorTecnico { ID_PRESTADOR = idPrestador } });
            var user = CurrentApp?.Data?.CurrentUser;
            if (user != null && response?.MessageCode == 1)
                user.LISTA_PRESTADOR_AUSENCIA = response.TECNICO?.LISTA_PRESTADOR_AUSENCIA ?? new List<PrestadorAusencia>();
        }

        public async Task MarcarPrestadorAutente(string idPrestador, string qtdDias, string prestadorAusenteUUID)
        {
            // The reply to the mark request is not checked, so the refresh below runs even if the
            // mark failed. qtdDias goes in DS_OBS and the UUID in TOKEN.
            await Call<BasicResponse>(new Request { COD_TRANSACAO = CallID.MARCAR_PRESTADOR_AUSENTE, TECNICO = new PrestadorTecnico { ID_PRESTADOR = idPrestador }, DS_OBS = qtdDias, TOKEN = prestadorAusenteUUID });
            await GetPrestadorAutente(idPrestador);
        }

        public async Task DesmarcarPrestadorAutente(string idPrestador)
        {
            // As with marking, the list is re-read whatever the unmark reply was.
            await Call<BasicResponse>(new Request { COD_TRANSACAO = CallID.DESMARCAR_PRESTADOR_AUSENTE, TECNICO = new PrestadorTecnico { ID_PRESTADOR = idPrestador } });
            await GetPrestadorAutente(idPrestador);
        }

        // Notifications

        public async Task<IEnumerable<NotificacaoItem>> NotificacaoLista(string idPrestadorTecnico) =>
            (await Call<NotificacaoListaResponse>(new Request { COD_TRANSACAO = CallID.NOTIFICACAO_LISTA, TECNICO = new PrestadorTecnico { ID_PRESTADOR_TECNICO = idPrestadorTecnico } }))?.LISTA_NOTIFICACOES
            ?? new List<NotificacaoItem>();

        /// <summary>
        /// A notification is pending when ReadAt is null; a failed list call gives an empty list,
        /// and so 0.
        /// </summary>
        public async Task<int> NotificacaoTotalPendente(string idPrestadorTecnico) =>
            (await NotificacaoLista(idPrestadorTecnico)).Count(x => x.ReadAt == null);

        /// <summary>
        /// The notification's uuid travels in TOKEN.
        /// </summary>
        public Task NotificacaoMarcarLida(string uuid, string idPrestadorTecnico) =>
            Call<NotificacaoMarcarLidaResponse>(new Request { COD_TRANSACAO = CallID.NOTIFICACAO_MARCAR_LIDA, TOKEN = uuid, TECNICO = new PrestadorTecnico { ID_PRESTADOR_TECNICO = idPrestadorTecnico } });

        public Task NotificacaoEnviar() =>
            Call<BasicResponse>(new Request { COD_TRANSACAO = CallID.NOTIFICACAO_ENVIAR, TECNICO = CurrentApp?.Data?.CurrentUser });

        // Visits

        public async Task<IList<VisitaPrestador>> ChamadosDisponiveis(string idPrestador, string idPrestadorTecnico, DateTime date)
        {
            // When offline, visits come only from CacheManager and no request is made.
            if (CurrentConnectionState == ConnectionState.Offline)
                return await CacheManager.ChamadosEmCache(idPrestadorTecnico, date);
            // Start and end use the same string, so exactly one day is requested.
            var data = string.Format("{0:dd/MM/yyyy}", date);
            var result = await Call<ListaVisitaPrestadorResponse>(new Request
            {
                COD_TRANSACAO = CallID.LISTA_VISITA,
                VISITA_PRESTADOR_DTO = new Request.VisitaPrestadorDTO { ID_PRESTADOR = idPrestador, ID_PRESTADOR_TECNICO = idPrestadorTecnico, DT_INI_VISITA = data, DT_FIM_VISITA = data }
            });
            // The reply goes to the cache even when it is null, and a null reply then returns null
            // instead of an empty list.
            CacheManager.CacheChamados(idPrestadorTecnico, date, result);
            return result?.LISTA_VISITA_PRESTADOR;
        }

        public async Task UpdateStatusMobile(VisitaPrestador visita, StatusMobile status, DateTime eventDate, RequestConfig config)
        {
            var request = Visita(CallID.ATUALIZA_STATUS_VISITA, visita, status);
            // The event time is set after Visita builds the DTO, so the status update carries when
            // it happened, not when it was sent.
            request.VISITA_PRESTADOR_DTO.DATA_STATUS_MOBILE = eventDate;
            // Send's result is discarded, so callers cannot tell sent, cached and failed updates
            // apart.
            await Send<BasicResponse>(request, config, CacheRequestType.StatusUpdate, visita);
        }

        /// <summary>
        /// qtdDias and prestadorAusenteUUID travel in DS_OBS and TOKEN, and dsHorario in
        /// DT_INI_VISITA.
        /// </summary>
        public Task AlteraDadosVisita(string idVisitaTaki, string idPrestadorTecnico, StatusMobile status, string motivo = null, string dsHorario = null, string qtdDias = null, string prestadorAusenteUUID = null) =>
            Call<BasicResponse>(new Request
            {
                COD_TRANSACAO = CallID.ALTERA_DADOS_VISITA,
                ID_VISITA_TAKI = idVisitaTaki,
                DS_OBS = qtdDias,
                TOKEN = prestadorAusenteUUID,
                VISITA_PRESTADOR_DTO = new Request.VisitaPrestadorDTO
                {
                    ID_VISITA_TAKI = idVisitaTaki, ID_PRESTADOR_TECNICO = idPrestadorTecnico, ID_STATUS_MOBILE = status, DS_MOTIVO = motivo, DT_INI_VISITA = dsHorario
                }
            });

        public Task<ChecklistAgendamentoResponse> ChecklistAgendamento(VisitaPrestador visita) =>
            Call<ChecklistAgendamentoResponse>(Visita(CallID.CHECKLIST_AGENDAMENTO, visita));

        public Task UpdateOrder(IEnumerable<VisitaPrestador> visitas) =>
            Call<BasicResponse>(new Request { COD_TRANSACAO = CallID.ATUALIZA_ORDEM, LST_VISITA_PRESTADOR = Ordem(visitas) });

        /// <summary>
        /// A cached confirmation is reported as MessageCode 1, so callers treat it as success; on
        /// ConnectionError the null Result is returned.
        /// </summary>
        public async Task<BasicResponse> UpdateScheduleConfirm(IEnumerable<VisitaPrestador> visitas)
        {
            var request = new Request { COD_TRANSACAO = CallID.CONFIRMA_AGENDA, LST_VISITA_PRESTADOR = Ordem(visitas) };
            var result = await Send<BasicResponse>(request, RequestConfig.CacheIfOffline, CacheRequestType.ScheduleConfirm);
            return result.State == RequestResultState.Cached ? new BasicResponse { MessageCode = 1 } : result.Result;
        }

        /// <summary>
        /// A visit without NR_ORDEM_VISITA takes its 1-based position in the sequence: the third
        /// visit with none gets 3.
        /// </summary>
        static List<Request.ItemListaVisita> Ordem(IEnumerable<VisitaPrestador> visitas) => visitas.Select((v, i) => new Request.ItemListaVisita
        {
            ID_VISITA_TAKI = v.ID_VISITA_TAKI, ID_PRESTADOR_TECNICO = v.ID_PRESTADOR_TECNICO, NR_ORDEM_VISITA = v.NR_ORDEM_VISITA ?? i + 1, HORA_INICIO = v.HORA_INICIO
        }).ToList();

        public Task AceitarVisitaNegociada(PrestadorTecnico prestador, VisitaPrestador visita, string qtdKm, string pedagio, string obs, DateTime data, string dsHorario)
        {
            // The status is forced to NEGOCIACAO_ACEITA whatever the visit currently holds;
            // dsHorario goes into ID_VISITA_PERIODO below.
            var request = Visita(CallID.ACEITAR_VISITA_NEGOCIADA, visita, StatusMobile.NEGOCIACAO_ACEITA);
            request.TECNICO = prestador;
            request.VISITA_PRESTADOR_DTO.NEGOCIACAO = new Request.VisitaPrestadorDTO.Negociacao
            {
                QT_KM = qtdKm, VL_ADICIONAL = pedagio, DS_OBS = obs, DT_VISITA = string.Format("{0:dd/MM/yyyy}", data), ID_VISITA_PERIODO = dsHorario
            };
            return Call<BasicResponse>(request);
        }

        public Task<ValidaPedagioResponse> EstimarPedagio(PrestadorTecnico prestador, VisitaPrestador visita, string qtdKm, string pedagio)
        {
            // Unlike acceptance, the estimate sends the visit's current status unchanged.
            var request = Visita(CallID.ESTIMAR_PEDAGIO, visita);
            request.TECNICO = prestador;
            request.VISITA_PRESTADOR_DTO.NEGOCIACAO = new Request.VisitaPrestadorDTO.Negociacao { QT_KM = qtdKm, VL_ADICIONAL = pedagio };
            return Call<ValidaPedagioResponse>(request);
        }

        public async Task<IEnumerable<TipoValorAdicionalResponse.Item>> ListaValoresAdicionais() =>
            (await Call<TipoValorAdicionalResponse>(new Request { COD_TRANSACAO = CallID.LISTA_VALORES_ADICIONAIS }))?.TIPO_VALOR_ADICIONAL
            ?? new List<TipoValorAdicionalResponse.Item>();

        /// <summary>
        /// True only when the server answers MessageCode 1; a null reply gives false.
        /// </summary>
        public async Task<bool> EntrouGeolocalizacaoVisita(VisitaPrestador visita, PrestadorTecnico tecnico) =>
            (await Call<BasicResponse>(Geofence(CallID.ENTROU_GEOLOCALIZACAO, visita, tecnico)))?.MessageCode == 1;

        public async Task<bool> SaiuGeolocalizacaoVisita(VisitaPrestador visita, PrestadorTecnico tecnico) =>
            (await Call<BasicResponse>(Geofence(CallID.SAIU_GEOLOCALIZACAO, visita, tecnico)))?.MessageCode == 1;

        static Request Geofence(CallID id, VisitaPrestador visita, PrestadorTecnico tecnico)
        {
            var request = Visita(id, visita);
            request.TECNICO = tecnico;
            return request;
        }

        // Checklists, photos and videos

        /// <summary>
        /// Sends the status's attachment when it holds an answer or the signature, and marks its
        /// questionnaire answered on the app's own copy of the visit.
        /// </summary>
        public async Task SendChecklist(VisitaPrestador visita, StatusMobile status)
        {
            // Returns early when the visit has no attachment for this status. It also returns when
            // no question has a non-empty answer and there is no signature; because && binds
            // tighter than ||, both of those must hold for that skip.
            if (visita.Anexos == null || !visita.Anexos.TryGetValue(status, out var anexo)
                || anexo.Perguntas?.LISTA_PERGUNTA?.Any(p => !string.IsNullOrEmpty(p.ANSWER.DS_RESPOSTA)) != true && anexo.AssinaturaBase64 == null)
                return;
            var request = Visita(CallID.ENVIA_CHECKLIST, visita, status);
            request.VISITA_PRESTADOR_DTO.ID_QUESTIONARIO = anexo.Perguntas?.ID_QUESTIONARIO;
            request.VISITA_PRESTADOR_DTO.TIPO_QUESTIONARIO = anexo.Perguntas?.CD_TIPO_QUESTIONARIO;
            // Only questions that have an ANSWER object are sent; RESPOSTA is null when the
            // attachment has no questionnaire.
            request.VISITA_PRESTADOR_DTO.RESPOSTA = anexo.Perguntas?.LISTA_PERGUNTA?.Where(p => p.ANSWER != null).Select(p => p.ANSWER).ToList();
            request.DS_OBS = anexo.ConsideracaoFinal;
            request.DS_IMAGEM_BASE64 = anexo.AssinaturaBase64;
            await Send<BasicResponse>(request, RequestConfig.ThruSyncManager, CacheRequestType.Document, visita);
            // Runs once Send returns, whether the checklist was sent, cached or failed, because
            // Send's result is not checked.
            visita.MarcarQuestionarioRespondido(status);
        }

        public async Task SendChecklists(VisitaPrestador visita)
        {
            // The keys are copied first, so the loop does not enumerate the dictionary itself
            // while awaiting. For each status, the checklist is sent before its photos.
            foreach (var status in visita.Anexos?.Keys.ToList() ?? new List<StatusMobile>())
            {
                await SendChecklist(visita, status);
                await SendPhotos(visita, status);
            }
        }

        public async Task SendPhotos(VisitaPrestador visita, StatusMobile status)
        {
            if (visita.Anexos == null || !visita.Anexos.TryGetValue(status, out var anexo) || anexo.Fotos == null) return;
            // Iterates over a copy of the list, and each photo is sent in turn, not in parallel.
            foreach (var foto in anexo.Fotos.ToList())
                await EnviarFoto(visita, foto, false, status);
        }

        public async Task EnviarFoto(VisitaPrestador visita, string photo, bool onlyOnline, StatusMobile? status = null)
        {
            string base64;
            // The photo is looked up in CacheManager first. Only a KeyNotFoundException falls back
            // to reading photo as a file path; other exceptions propagate to the caller.
            try { base64 = await CacheManager.RestoreFile(photo); }
            catch (KeyNotFoundException) { base64 = File.Exists(photo) ? Convert.ToBase64String(File.ReadAllBytes(photo)) : null; }
            // Nothing is sent when neither the cache nor the file has the photo.
            if (base64 == null) return;
            var request = Visita(CallID.ENVIA_FOTO, visita, status);
            request.IMG_VISITA = new Request.Img
            {
                ID_VISITA_TAKI = visita.ID_VISITA_TAKI, ID_PRESTADOR_TECNICO = visita.ID_PRESTADOR_TECNICO, DS_IMAGEM_BASE64 = base64,
                ID_STATUS = ((int)(status ?? visita.ID_STATUS_MOBILE)).ToString(), NM_ARQUIVO = Path.GetFileName(photo)
            };
            // With onlyOnline set, a photo taken offline is not queued and is reported only as
            // ConnectionError inside Send.
            await Send<BasicResponse>(request, onlyOnline ? RequestConfig.OnlyOnline : RequestConfig.ThruSyncManager, CacheRequestType.Photo, visita);
        }

        public async Task<RequestResult<BasicResponse>> UploadVideo(string fileName, PCLStorage.IFile file, string visitaId)
        {
            // The whole file is read into memory and base64-encoded into a single request; under
            // OnlyOnline, nothing is queued when offline.
            using (var stream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite))
            using (var memory = new MemoryStream())
            {
                await stream.CopyToAsync(memory);
                var request = new Request
                {
                    COD_TRANSACAO = CallID.ENVIA_VIDEO, ID_VISITA_TAKI = visitaId,
                    IMG_VISITA = new Request.Img { ID_VISITA_TAKI = visitaId, NM_ARQUIVO = fileName, DS_IMAGEM_BASE64 = Convert.ToBase64String(memory.ToArray()) }
                };
                return await Send<BasicResponse>(request, RequestConfig.OnlyOnline, CacheRequestType.Video);
            }
        }

        /// <summary>
        /// Carries only the file name and visit id.
        /// </summary>
        public Task<RequestResult<BasicResponse>> CompleteUploadVideo(string fileName, string visitaId) =>
            Send<BasicResponse>(new Request { COD_TRANSACAO = CallID.CONCLUI_VIDEO, ID_VISITA_TAKI = visitaId, IMG_VISITA = new Request.Img { NM_ARQUIVO = fileName } },
                RequestConfig.OnlyOnline, CacheRequestType.Video);

        public async Task<List<FotoAgendamento>> GetListaFotosAgendamento(string idVisitaTaki) =>
            (await Call<DataResponse<List<FotoAgendamento>>>(new Request { COD_TRANSACAO = CallID.LISTA_FOTOS_AGENDAMENTO, ID_VISITA_TAKI = idVisitaTaki }))?.DADOS
            ?? new List<FotoAgendamento>();

        /// <summary>
        /// The useful flag travels as "1" or "0" in ID_STATUS, and the photo's uuid in TOKEN.
        /// </summary>
        public Task PostComentarioFotoAgendamento(string uuid, bool util, string comentario) =>
            Call<BasicResponse>(new Request { COD_TRANSACAO = CallID.COMENTARIO_FOTO_AGENDAMENTO, TOKEN = uuid, ID_STATUS = util ? "1" : "0", DS_OBS = comentario });

        // Tasks and materials

        public async Task<ListaTipoTarefaResponse> GetListTipoTarefaCached(string idVisita)
        {
            var key = "tipo_tarefa/" + idVisita;
            // A cache hit returns without a network call; only a KeyNotFoundException falls
            // through to the request.
            try { return await BlobCache.LocalMachine.GetObject<ListaTipoTarefaResponse>(key); }
            catch (KeyNotFoundException) { }
            var response = await Call<ListaTipoTarefaResponse>(new Request { COD_TRANSACAO = CallID.LISTA_TIPO_TAREFA, ID_VISITA_TAKI = idVisita });
            // Only successful replies are cached, for one day, so a failure is retried on the next
            // call.
            if (response?.MessageCode == 1)
                await BlobCache.LocalMachine.InsertObject(key, response, TimeSpan.FromDays(1));
            return response;
        }

        /// <summary>
        /// Fills only the visits still missing LISTA_TIPO_TAREFAS, one after another; a failed
        /// fetch leaves the field null, so a later pass tries again.
        /// </summary>
        public async Task CheckTipoTarefaList(IList<VisitaPrestador> list)
        {
            foreach (var visita in list ?? new List<VisitaPrestador>())
                if (visita.LISTA_TIPO_TAREFAS == null)
                    visita.LISTA_TIPO_TAREFAS = (await GetListTipoTarefaCached(visita.ID_VISITA_TAKI))?.LST_TIPO_TAREFA;
        }

        /// <summary>
        /// GetOrFetchObject fetches only on a miss or after expiry. The key is the same for every
        /// visit, and a null reply is stored as an empty list for the day.
        /// </summary>
        public Task<IList<MaterialResponse>> GetMaterialsCached() => CachedList<MaterialResponse>("materiais", CallID.LISTA_MATERIAIS);

        public Task<IList<MotivoTarefa>> GetMotivoTarefasCahced() => CachedList<MotivoTarefa>("motivos_tarefa", CallID.LISTA_MOTIVO_TAREFA);

        /// <summary>A list the server sends in DADOS, kept in LocalMachine for a day.</summary>
        static async Task<IList<T>> CachedList<T>(string key, CallID id) =>
            await BlobCache.LocalMachine.GetOrFetchObject(key,
                () => ExecuteRequest<DataResponse<List<T>>>(new Request { COD_TRANSACAO = id }.OnceObservable())
                    .Select(x => (IList<T>)x?.DADOS ?? new List<T>()),
                DateTimeOffset.Now.AddDays(1));

        Request Tarefa(CallID id, VisitaPrestador visita, Tarefa tarefa)
        {
            var request = Visita(id, visita);
            request.TAREFA = tarefa;
            return request;
        }

        /// <summary>
        /// The reply is read as a Tarefa, so Result is the server's copy; it is null when the
        /// request was cached or hit a connection error.
        /// </summary>
        public async Task<Tarefa> AddTarefa(VisitaPrestador visita, Tarefa tarefa) =>
            (await Send<Tarefa>(Tarefa(CallID.ADICIONA_TAREFA, visita, tarefa), RequestConfig.ThruSyncManager, CacheRequestType.Tasks, visita)).Result;

        public async Task<Tarefa> EditarTarefa(VisitaPrestador visita, Tarefa tarefa) =>
            (await Send<Tarefa>(Tarefa(CallID.EDITA_TAREFA, visita, tarefa), RequestConfig.ThruSyncManager, CacheRequestType.Tasks, visita)).Result;

        /// <summary>
        /// Cached counts as removed, so callers can drop the task before the server has seen the
        /// removal.
        /// </summary>
        public async Task<bool> RemoverTarefa(VisitaPrestador visita, Tarefa tarefa) =>
            (await Send<BasicResponse>(Tarefa(CallID.REMOVE_TAREFA, visita, tarefa), RequestConfig.ThruSyncManager, CacheRequestType.Tasks, visita)).State
                is RequestResultState.Completed or RequestResultState.Cached;

        public async Task<TarefaImagemArquivo> AddTarefaImageArquivo(VisitaPrestador visita, Tarefa tarefa, TarefaImagemArquivo imagem)
        {
            var request = Tarefa(CallID.ADICIONA_TAREFA_IMAGEM, visita, tarefa);
            request.IMAGEM_TAREFA = imagem;
            // Bytes are attached only when PUBLIC_URL names an existing local file; otherwise only
            // the metadata is sent.
            request.DS_IMAGEM_BASE64 = File.Exists(imagem.PUBLIC_URL) ? Convert.ToBase64String(File.ReadAllBytes(imagem.PUBLIC_URL)) : null;
            // OnlyOnline, so an offline attempt returns null and is not queued.
            return (await Send<DataResponse<TarefaImagemArquivo>>(request, RequestConfig.OnlyOnline, CacheRequestType.Photo, visita)).Result?.DADOS;
        }

        public Task RemoverTarefaImagemArquivo(VisitaPrestador visita, TarefaImagemArquivo imagem)
        {
            var request = Visita(CallID.REMOVE_TAREFA_IMAGEM, visita);
            request.IMAGEM_TAREFA = imagem;
            // Unlike adding an image, removal can be queued; the request carries no TAREFA.
            return Send<BasicResponse>(request, RequestConfig.ThruSyncManager, CacheRequestType.Tasks, visita);
        }

        Request Material(CallID id, VisitaPrestador visita, Material material)
        {
            var request = Visita(id, visita);
            request.MATERIAL = material;
            return request;
        }

        /// <summary>
        /// Same shape as AddTarefa: Result is null when cached or on a connection error.
        /// </summary>
        public async Task<Material> AddMaterial(VisitaPrestador visita, Material material) =>
            (await Send<Material>(Material(CallID.ADICIONA_MATERIAL, visita, material), RequestConfig.ThruSyncManager, CacheRequestType.Tasks, visita)).Result;

        public async Task<Material> EditarMaterial(VisitaPrestador visita, Material material) =>
            (await Send<Material>(Material(CallID.EDITA_MATERIAL, visita, material), RequestConfig.ThruSyncManager, CacheRequestType.Tasks, visita)).Result;

        /// <summary>
        /// As with tasks, a cached removal returns true.
        /// </summary>
        public async Task<bool> RemoverMaterial(VisitaPrestador visita, Material material) =>
            (await Send<BasicResponse>(Material(CallID.REMOVE_MATERIAL, visita, material), RequestConfig.ThruSyncManager, CacheRequestType.Tasks, visita)).State
                is RequestResultState.Completed or RequestResultState.Cached;

        // Routes

        public async Task<GeneralInfoRoute> GetGeneralRouteFromDate(DateTime date, string idPrestadorTecnico) =>
            (await Call<DataResponse<GeneralInfoRoute>>(new Request
            {
                COD_TRANSACAO = CallID.ROTA_DO_DIA,
                VISITA_PRESTADOR_DTO = new Request.VisitaPrestadorDTO { ID_PRESTADOR_TECNICO = idPrestadorTecnico, DT_INI_VISITA = string.Format("{0:dd/MM/yyyy}", date) }
            }))?.DADOS;

        /// <summary>
        /// The route's uuid travels in TOKEN.
        /// </summary>
        public async Task<CurrentRoute> GetRouteByUUID(string uuid) =>
            (await Call<DataResponse<CurrentRoute>>(new Request { COD_TRANSACAO = CallID.ROTA_POR_UUID, TOKEN = uuid }))?.DADOS;

        /// <summary>
        /// The free-text address travels in DS_OBS.
        /// </summary>
        public async Task<AddressRoute> GetLocationFromAddress(string address) =>
            (await Call<DataResponse<AddressRoute>>(new Request { COD_TRANSACAO = CallID.LOCALIZACAO_ENDERECO, DS_OBS = address }))?.DADOS;

        /// <summary>
        /// sameDestination becomes "1" or "0" in ID_STATUS, and the origin goes in ORIGEM.
        /// </summary>
        public async Task<CurrentRoute> GetRoute(LocationRouting origin, bool sameDestination, string technicianId, DateTime date) =>
            (await Call<DataResponse<CurrentRoute>>(new Request
            {
                COD_TRANSACAO = CallID.GERAR_ROTA,
                ORIGEM = origin,
                ID_STATUS = sameDestination ? "1" : "0",
                VISITA_PRESTADOR_DTO = new Request.VisitaPrestadorDTO { ID_PRESTADOR_TECNICO = technicianId, DT_INI_VISITA = string.Format("{0:dd/MM/yyyy}", date) }
            }))?.DADOS;
    }
}
