/*
 * OAuth token reply: the token type, the expires_in lifetime as a long, and the access token
 * string.
 */
using Newtonsoft.Json;

namespace LORRERA.Services
{
    public class TokenResponse
    {
        [JsonProperty("token_type")]
        public string TokenType { get; set; }
        [JsonProperty("expires_in")]
        public long ExpiresIn { get; set; }
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
    }
}
