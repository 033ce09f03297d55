/*
 * Deserialized reply from the ticket service: a success flag, an error message, and a duration
 * with a text form and a value in seconds. EstimateArrivalInMinutes reads only Duration.InSeconds.
 */
using Newtonsoft.Json;

namespace LORRERA.Services.Extras
{
    public class TicketResponse
    {
        public class DurationType
        {
            [JsonProperty("text")]
            public string Description { get; set; }

            [JsonProperty("value")]
            public int? InSeconds { get; set; }
        }

        [JsonProperty("success")]
        public bool IsSuccess { get; set; }
        [JsonProperty("error")]
        public string ErrorMessage { get; set; }
        [JsonProperty("duration")]
        public DurationType Duration { get; set; }
    }
}
