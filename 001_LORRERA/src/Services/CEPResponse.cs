/*
 * Lookup reply whose JSON "CEP" object is read into an EnderecoType address.
 */
using Newtonsoft.Json;
namespace LORRERA.Services {
    public class CEPResponse : BasicResponse {
        [JsonProperty("CEP")]
        public EnderecoType Endereco {
            get;
            set;
        }
    }
}
