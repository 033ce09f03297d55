/*
 * Response body whose public LISTA_PRESTADOR_TECNICO field carries a list of PrestadorTecnico
 * records.
 */
namespace LORRERA.Services.Responses
{
    using System.Collections.Generic;

    public class ListaPrestadorTecnicoResponse : BasicResponse
    {
        #region JSON Properties

        public IList<PrestadorTecnico> LISTA_PRESTADOR_TECNICO;

        #endregion

    }
}
