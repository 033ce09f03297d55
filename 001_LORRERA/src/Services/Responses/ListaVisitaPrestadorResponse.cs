namespace LORRERA.Services.Responses
{
    using System.Collections.Generic;

    public class ListaVisitaPrestadorResponse : BasicResponse
    {
        #region JSON Properties

        /// <summary>
        /// Carries the full VisitaPrestador records of the response.
        /// </summary>
        public IList<VisitaPrestador> LISTA_VISITA_PRESTADOR { get; set; }

        #endregion
    }
}
