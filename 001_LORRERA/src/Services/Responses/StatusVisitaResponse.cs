namespace LORRERA.Services.Responses
{
    using System.Collections.Generic;

    /// <summary>
    /// Response listing visit statuses. Each Item carries a code, two description texts, integer
    /// flags and an NR_ORDEM position.
    /// </summary>
    public class StatusVisitaResponse : BasicResponse
    {
        #region JSON Properties

        public IList<Item> STATUS_VISITA { get; set; }

        public class Item
        {
            public int CODIGO_VISITA_STATUS { set; get; }

            public string DESCRICAO { set; get; }
            public string DS_STATUS_PRESTADOR { set; get; }

            /// <summary>
            /// The flag fields and HABILITADO are non-nullable ints, so a property absent from the
            /// JSON leaves them at 0.
            /// </summary>
            public int FL_CANCELADO { set; get; }

            public int FL_CONFIRMACAO_VISITA { set; get; }

            public int FL_CONFIRMADO { set; get; }

            public int FT_VALOR_VISITA { set; get; }

            public int HABILITADO { set; get; }

            public int NR_ORDEM { set; get; }
        }

        #endregion
    }
}
