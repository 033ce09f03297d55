/*
 * Reply wrapping the task type list; TipoTarefa is resolved through the static import of
 * VisitaPrestador.
 */
namespace LORRERA.Services {
    using System.Collections.Generic;
    using static LORRERA.Services.Responses.VisitaPrestador;
    using System.Xml.Serialization;
    using Newtonsoft.Json;


    public class ListaTipoTarefaResponse : BasicResponse {
        public IList<TipoTarefa> LST_TIPO_TAREFA;
    }

}
