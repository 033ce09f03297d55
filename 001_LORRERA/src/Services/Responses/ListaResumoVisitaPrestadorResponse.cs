/*
 * Response carrying summary rows of provider visits, each with a visit date, type text, string
 * identifiers and counts.
 */
namespace LORRERA.Services.Responses
{
    using System;
    using System.Collections.Generic;

    public class ListaResumoVisitaPrestadorResponse : BasicResponse
    {
        #region JSON Properties

        public IList<ResumoVisitaPrestador> LISTA_RESUMO_VISITA_PRESTADOR { get; set; }

        public class ResumoVisitaPrestador
        {
            public DateTime DATA_CENTRAL_VISITA { set; get; }

            public string DS_TIPO { set; get; }

            /// <summary>
            /// Nullable, so a missing or null JSON value stays null instead of becoming 0;
            /// QT_VISITAS behaves the same way.
            /// </summary>
            public int? FL_DISTRIBUIDO { set; get; }

            public string ID_PRESTADOR_TECNICO { set; get; }

            public string ID_VISITA_PERIODO { set; get; }

            public string ID_VISITA_PRESTADOR { set; get; }

            public int? QT_VISITAS { set; get; }
        }

        #endregion
    }
}
