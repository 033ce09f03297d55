/*
 * Registration reply that adds an active flag and the provider and technician identifiers to the
 * base fields.
 */
namespace LORRERA.Services {
    public class CadastroResponse : BasicResponse {
        public int ? FL_ATIVO {
            get;
            set;
        }
        public string ID_PRESTADOR {
            get;
            set;
        }
        public string ID_PRESTADOR_TECNICO {
            get;
            set;
        }
    }
}
