namespace LORRERA.Services.Responses
{
    using System.Collections.Generic;

    /// <summary>
    /// Response listing visit periods, each Item pairing a DESCRICAO text with its
    /// ID_VISITA_PERIODO identifier string.
    /// </summary>
    public class VisitaPeriodoResponse : BasicResponse
    {
        #region JSON Properties

        public IList<Item> VISITA_PERIODO { get; set; }

        public class Item
        {
            public string DESCRICAO { set; get; }

            public string ID_VISITA_PERIODO { set; get; }
        }

        #endregion
    }
}
