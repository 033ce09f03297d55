/*
 * Carries the visit id and base64 provider photo that PostFotoAsync sends.
 */
namespace LORRERA.Services.Requests
{
    public class EtapasFotosRequest
    {
        public string fotoPrestadorBase64 { get; set; }
        public string IdVisitaLorrera { get; set; }
    }
}
