/*
 * Base JSON reply fields shared by the service responses: a transaction code, a return message,
 * and the "flOk" flag read into MessageCode.
 */
using Newtonsoft.Json;
namespace LORRERA.Services {
    public class BasicResponse {
        [JsonProperty("COD_TRANSACAO")]
        public int TransactionCode {
            get;
            set;
        }
        [JsonProperty("MENSAGEM_RETORNO")]
        public string Message {
            get;
            set;
        }
        [JsonProperty("flOk")]
        public int MessageCode {
            get;
            set;
        }
    }
}
