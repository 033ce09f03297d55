/*
 * Generic JSON envelope that Newtonsoft.Json fills with a success flag, an error text, a typed
 * data payload and an API status.
 */
namespace LORRERA.API
{
    using Newtonsoft.Json;

    public class APIStatusContainer<T>
    {
        [JsonProperty("success")]
        public bool IsSuccess { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("data")]
        public T Data { get; set; }

        [JsonProperty("apiStatus")]
        public APIStatus Status { get; set; }
    }
}
