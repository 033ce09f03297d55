/*
 * Builds JSON requests about a service ticket and posts them to the ticket URL of the current
 * web-service environment. A request carries the ticket, the corporate client, the collaborator
 * and their coordinates, the client's mobile phone and a one-line visit address. UpdateMap and
 * CloseMap post through Send without waiting and ignore any failure. EstimateArrivalInMinutes
 * awaits a TicketResponse and turns its duration into whole minutes. All three return without
 * sending when the visit is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flurl.Http;
using Newtonsoft.Json;
using Plugin.Geolocator.Abstractions;
using LORRERA.Services.Responses;

namespace LORRERA.Services.Extras
{
    public class TicketRequest
    {

        [JsonProperty("ticket_id")]
        public string TicketId { get; set; }

        [JsonProperty("corporate_id")]
        public string CorporateId { get; set; }

        [JsonProperty("collaborator_id")]
        public string CollaboratorId { get; set; }

        [JsonProperty("collaborator_lat")]
        public double Latitude { get; set; }

        [JsonProperty("collaborator_lng")]
        public double Longitude { get; set; }

        [JsonProperty("client_phone")]
        public string PhoneNumber { get; set; }
        [JsonProperty("client_ddd")]
        public string PhonePrefix { get; set; }
        [JsonProperty("client_address")]
        public string Address { get; set; }

        [JsonProperty("close_ticket")]
        public bool ShouldCloseTicket { get; set; }

        [JsonProperty("collaborator_profile")]
        public string CollaboratorProfile { get; set; }

        /// <summary>
        /// Set only by EstimateArrivalInMinutes, to 1, on the request whose reply duration is read;
        /// the other requests leave it null.
        /// </summary>
        [JsonProperty("calculate_arrival")]
        public int? CalculateArrival { get; set; }


        /// <summary>
        /// Unpacks a geolocator Position into a latitude, longitude tuple and defers to the tuple
        /// overload, so both paths build the same request.
        /// </summary>
        static private TicketRequest CreateRequest(VisitaPrestador visita, Position location, PrestadorTecnico currentUser) =>
            CreateRequest(visita, Tuple.Create(location.Latitude, location.Longitude), currentUser);


        /// <summary>
        /// Assumes visita.ENDERECO_VISITA and currentUser are non-null. Copies the visit's ticket,
        /// collaborator and corporate client, the close flag off, the coordinates and the
        /// technician profile into a new request.
        /// </summary>
        static private TicketRequest CreateRequest(VisitaPrestador visita, Tuple<double, double> location, PrestadorTecnico currentUser)
        {
            // The street part joins street type plus name, number and complement with commas,
            // dropping null or empty parts; then street part, district and city/state are joined
            // with " - ". Example: type "Rua", name "A", number "10", no complement, district "B",
            // city "C", state "SP" gives "Rua A,10 - B - C/SP".
            var fullAddress = new List<string>()
            {
                string.Join(",", new List<string>()
                {
                    $"{ visita.ENDERECO_VISITA.TIPO_LOGRADOURO }" +
                    $" { visita.ENDERECO_VISITA.LOGRADOURO }",
                    visita.ENDERECO_VISITA.NUMERO ?? "",
                    visita.ENDERECO_VISITA.COMPLEMENTO
                }.Where(x => !string.IsNullOrEmpty(x))),
                visita.ENDERECO_VISITA.BAIRRO,
                $"{visita.ENDERECO_VISITA.MUNICIPIO}/{visita.ENDERECO_VISITA.ESTADO}",
            };

            return new TicketRequest()
            {
                TicketId = visita.ID_CHAMADO,
                Address = string.Join(" - ", fullAddress),
                CollaboratorId = visita.ID_PRESTADOR_TECNICO,
                PhoneNumber = visita.CHAMADO?.TELEFONE_CELULAR,
                PhonePrefix = visita.CHAMADO?.DDD_TELEFONE_CELULAR,
                ShouldCloseTicket = false,
                Latitude = location.Item1,
                Longitude = location.Item2,
                CorporateId = visita.ID_CLIENTE_CORPORATIVO,
                CollaboratorProfile = currentUser.ID_PERFIL_TECNICO
            };
        }

        /// <summary>
        /// Sends the collaborator's current position for the visit. It returns before the post
        /// completes, because Send is not awaited.
        /// </summary>
        static public void UpdateMap(VisitaPrestador visita, Position location, PrestadorTecnico currentUser)
        {
            if (visita == null)
                return;

            Send(CreateRequest(visita, location, currentUser));
        }

        /// <summary>
        /// Latitude and Longitude keep their default 0 in this request, and address and phone stay
        /// null.
        /// </summary>
        internal static void CloseMap(VisitaPrestador visita)
        {
            if (visita == null)
                return;

            // A close needs no position: the ticket, its collaborator and the close flag.
            Send(new TicketRequest
            {
                TicketId = visita.ID_CHAMADO,
                CollaboratorId = visita.ID_PRESTADOR_TECNICO,
                CorporateId = visita.ID_CLIENTE_CORPORATIVO,
                ShouldCloseTicket = true
            });
        }

        /// <summary>
        /// Returns the travel duration in minutes. It returns null when the visit is null, when the
        /// call throws, or when the reply has no seconds value.
        /// </summary>
        static public async Task<int?> EstimateArrivalInMinutes(VisitaPrestador visita, Tuple<double, double> location, PrestadorTecnico currentUser)
        {
            if (visita == null)
                return default(int?);

            var request = CreateRequest(visita, location, currentUser);
            request.CalculateArrival = 1;

            string envUrl = WebService.Environment.Current.TicketURL;
            try
            {
                var response = await envUrl.PostJsonAsync(request)
                                     .ReceiveJson<TicketResponse>();

                // Integer division truncates, so 125 seconds gives 2. A missing Duration object
                // throws here and lands in the catch; a null InSeconds yields null.
                return response.Duration.InSeconds / 60;
            }
            catch (Exception)
            {
                return default(int?);
            }
        }

        /// <summary>
        /// Because this is async void, callers cannot await it or observe when it finishes. Every
        /// exception is swallowed, including Flurl's error for a non-success status.
        /// </summary>
        static private async void Send(TicketRequest request)
        {
            string envUrl = WebService.Environment.Current.TicketURL;
            try
            {
                await envUrl.PostJsonAsync(request)
                      .ReceiveString();
            }
            catch (Exception)
            {
                // It's okay to ignore errors here
            }
        }
    }
}
