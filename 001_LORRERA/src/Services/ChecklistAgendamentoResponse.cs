/*
 * Maps a checklist reply onto BasicResponse, plus a list of question-and-answer string pairs read
 * from the QUESTIONARIO_COM_RESPOSTAS array.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LORRERA.Services
{
    public class ChecklistAgendamentoResponse : BasicResponse
    {
        public class Questionario
        {
            [JsonProperty("pergunta")]
            public string Pergunta { get; set; }

            [JsonProperty("resposta")]
            public string Resposta { get; set; }
        }

        [JsonProperty("QUESTIONARIO_COM_RESPOSTAS")]
        public IList<Questionario> Items { get; set; }
    }
}
