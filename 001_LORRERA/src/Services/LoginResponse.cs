/*
 * Login reply holding token, result and error text as plain strings, together with the address
 * shape used by CEPResponse.
 */
using Newtonsoft.Json;

namespace LORRERA.Services {
    internal class LoginResponse {
        public string token { get; set; }
        public string result { get; set; }
        public string erro { get; set; }
    }
    /// <summary>
    /// Each property binds to the JSON key named in its attribute, not to its own name.
    /// </summary>
    public class EnderecoType {
        [JsonProperty("CD_UF")]
        public string UF { get; set; }
        [JsonProperty("DS_BAIRRO")]
        public string Bairro { get; set; }
        [JsonProperty("DS_CIDADE")]
        public string Cidade { get; set; }
        [JsonProperty("DS_ENDERECO")]
        public string Endereco { get; set; }
    }
}
