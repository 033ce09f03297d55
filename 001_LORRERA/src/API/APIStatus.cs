/*
 * Maps the server's status block and unwraps API responses. GetResult deserializes the response
 * envelope and falls back to a new T when Data is missing. For BasicResponse results it copies
 * success and error into MessageCode and Message, then copies the status block's online flag,
 * inverted, into the app service's IsProxiedServerOffline. Malformed JSON yields default(T).
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using LORRERA.Services;
using static LORRERA.Services.JSONServices;
using Xamarin.Forms;

namespace LORRERA.API {
    public class APIStatus {

        [JsonProperty("apiSlow")]
        public bool IsDegraded { get; set; }

        [JsonProperty("apiOnline")]
        public bool IsOnline { get; set; }

        [JsonProperty("isInRecoveryMode")]
        public bool IsInRecoveryMode { get; set; }

        [JsonProperty("apiLastStatusUpdate")]
        public long LastUpdate { get; set; }

        public static T GetResult<T>(String content) {
            try {
                var apiContainer =  JsonConvert.DeserializeObject<APIStatusContainer<T>>(content);

                if (apiContainer == null) {
                    return default;
                }

                var result = apiContainer.Data;

                if (result == null) {
                    // T needs a public parameterless constructor here, or Activator throws.
                    result = (T)Activator.CreateInstance(typeof(T));
                }

                if (result is BasicResponse basicResponse) {
                    // For example, IsSuccess false with Error "timeout" gives MessageCode 0 and
                    // Message "timeout".
                    basicResponse.MessageCode = apiContainer.IsSuccess ? 1 : 0;

                    if(!apiContainer.IsSuccess) {
                        basicResponse.Message = apiContainer.Error;
                    }
                }

                var app = App.Current as App;

                // With no status block, IsProxiedServerOffline keeps its previous value.
                if (apiContainer.Status != null) {
                    app.Service.IsProxiedServerOffline = !apiContainer.Status.IsOnline;
                }

                return result;

            } catch (JsonException) {
                return default;
            }
        }
    }
}
