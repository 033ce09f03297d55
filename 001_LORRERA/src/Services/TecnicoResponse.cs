/*
 * Reply carrying the technician record and its access token on top of the base transaction fields.
 */
using LORRERA.Services.Responses;
using Newtonsoft.Json;

namespace LORRERA.Services {
    public class TecnicoResponse : BasicResponse {
        public Responses.PrestadorTecnico TECNICO {
            get;
            set;
        }
        public TokenResponse ACCESS_TOKEN {
            get;
            set;
        }
    }
}
