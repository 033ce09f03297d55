/*
 * Shapes the questionnaire payload: a response holding questionnaires, each with its questions,
 * their choice items and one answer slot per question. Because the response derives from
 * BasicResponse, APIStatus.GetResult sets its MessageCode and Message.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using LORRERA.API.Models;
using LORRERA.Converters;
using LORRERA.Services;
using static LORRERA.Services.JSONServices;

namespace LORRERA.API.ResponseTypes {


    public class ListaQuestionarioResponse : BasicResponse {

        public IList<Questionario> LISTA_QUESTIONARIO { get; set; }
    }

    public class Questionario {
        public string ID_QUESTIONARIO { get; set; }
        public string CD_TIPO_QUESTIONARIO { get; set; }
        public string DS_TERMO { get; set; }
        [JsonConverter(typeof(IntergerBooleanJsonConverter))]
        public bool FL_CONSIDERACAO_VIDEO { get; set; }
        /// <summary>
        /// This is a public field, not a property; Json.NET binds public fields too, so it still
        /// fills from JSON.
        /// </summary>
        public IList<Pergunta> LISTA_PERGUNTA;
    }

    public class Pergunta {
        public string DS_PERGUNTA { get; set; }
        public string DS_TIPO { get; set; }
        public string ID_PERGUNTA { get; set; }
        public int NR_ORDEM { get; set; }
        public int FL_OBRIGATORIO { get; set; }
        public string NR_SEQUENCIA { get; set; }     

        public List<ItemCombo> LISTA_COMBO { get; set; }

        RespostaQuestao _ANSWER;
        /// <summary>
        /// Created on first read, so ANSWER never returns null and repeated reads share one
        /// RespostaQuestao.
        /// </summary>
        public RespostaQuestao ANSWER {
            get {
                if (_ANSWER == null) {
                    _ANSWER = new RespostaQuestao();
                }
                return _ANSWER;
            }
        }

        public class ItemCombo {
            public string nrRespMulti;
            public string dsMultEscolha;
        }

        
    }

}
