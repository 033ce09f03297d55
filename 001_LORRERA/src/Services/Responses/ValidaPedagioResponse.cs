namespace LORRERA.Services.Responses
{
    using System.Collections.Generic;

    /// <summary>
    /// Response carrying one VALIDA_PEDAGIO item with a final kilometre figure and toll as floats,
    /// plus a list of rule strings.
    /// </summary>
    public class ValidaPedagioResponse : BasicResponse
    {
        public Item VALIDA_PEDAGIO { get; set; }

        public class Item
        {
            public float finalKm { get; set; }

            public float finalToll { get; set; }

            public IList<string> kmRules { get; set; }
        }
    }
}
