namespace LORRERA.Services.Responses
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class NotificacaoMarcarLidaResponse : BasicResponse
    {
        /// <summary>
        /// The JSON field NOTIFICACOES_LIDAS is read into a list of NotificacaoItem entries.
        /// </summary>
        [JsonProperty("NOTIFICACOES_LIDAS")]
        public IList<NotificacaoItem> NOTIFICACOES_LIDAS { get; set; }
    }
}
