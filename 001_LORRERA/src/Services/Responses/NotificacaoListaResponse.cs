namespace LORRERA.Services.Responses
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class NotificacaoListaResponse : BasicResponse
    {
        /// <summary>
        /// The JSON field LISTA_NOTIFICACOES is read into a list of NotificacaoItem entries.
        /// </summary>
        [JsonProperty("LISTA_NOTIFICACOES")]
        public IList<NotificacaoItem> LISTA_NOTIFICACOES { get; set; }
    }
}
