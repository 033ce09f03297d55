/*
 * Carries one answer to a question; FL_RESPOSTA is nullable, so an unset value stays null.
 */
using Newtonsoft.Json;

namespace LORRERA.API.Models {
    public class RespostaQuestao {
        public string NR_SEQUENCIA { get; set; }
        public string DS_RESPOSTA { get; set; }

        public string ID_RESPOSTA { get; set; }
        public int? FL_RESPOSTA { get; set; }
    }
}
