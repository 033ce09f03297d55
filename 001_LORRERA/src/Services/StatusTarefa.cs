/*
 * One task status with its id, description and the reasons listed under it; MotivoTarefa is
 * resolved through VisitaPrestador's static import.
 */
namespace LORRERA.Services
{
    using System.Collections.Generic;
	using static LORRERA.Services.Responses.VisitaPrestador;
    using System.Xml.Serialization;

    public class StatusTarefa
    {
        public  int ID_TAREFA_STATUS { get; set; }
        public  string DESCRICAO { get; set; }
		public  IList<MotivoTarefa> LST_TAREFA_MOTIVO { get; set; }
    }
}
