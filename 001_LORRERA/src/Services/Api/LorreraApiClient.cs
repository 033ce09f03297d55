using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using LORRERA.Services.Requests;

namespace LORRERA.Services.Api
{
    /// <summary>
    /// Sends the photo the provider takes of himself when going on the way to a visit.
    /// </summary>
    public static class LorreraApiClient
    {
        public static Task<BasicResponse> PostFotoAsync(EtapasFotosRequest request) =>
            JSONServices.ExecuteRequest<BasicResponse>(new JSONServices.Request
            {
                COD_TRANSACAO = WebService.CallID.ENVIA_FOTO_PRESTADOR,
                ID_VISITA_TAKI = request.IdVisitaLorrera,
                DS_IMAGEM_BASE64 = request.fotoPrestadorBase64
            }.OnceObservable()).ToTask();
    }
}
