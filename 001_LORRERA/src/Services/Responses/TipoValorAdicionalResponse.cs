namespace LORRERA.Services.Responses
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// Response listing additional-value types. Each Item keeps its description, id and value as
    /// strings, so VL_ADICIONAL is not parsed as a number here.
    /// </summary>
    public class TipoValorAdicionalResponse : BasicResponse
    {
        #region JSON Properties

        public IList<Item> TIPO_VALOR_ADICIONAL { get; set; }

        public class Item
        {
            public string DS_TIPO_VALOR { set; get; }

            public string ID_TIPO_VALOR { set; get; }

            public string VL_ADICIONAL { set; get; }

            /// <summary>
            /// Excluded from JSON, so it is neither read from nor written to the payload; it starts
            /// false on every deserialized item.
            /// </summary>
            [JsonIgnore]
            public bool InUse { get; set; }

            // Para editor conseguir mostrar o nome do item quand estiver dentro de uma lista.
            public override string ToString()
            {
                // Returns null when DS_TIPO_VALOR is null.
                return DS_TIPO_VALOR;
            }
        }

        #endregion
    }
}
