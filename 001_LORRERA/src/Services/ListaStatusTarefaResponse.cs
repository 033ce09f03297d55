/*
 * Reply carrying the task status list, each status with its own reasons, plus the base fields.
 */
namespace LORRERA.Services
{
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using Newtonsoft.Json;

    public  class ListaStatusTarefaResponse : BasicResponse
	{
        public System.Collections.Generic.IList<StatusTarefa> LST_TAREFA_STATUS_MOTIVO;
    }
}
