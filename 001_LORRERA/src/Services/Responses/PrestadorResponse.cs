namespace LORRERA.Services.Responses
{
    /// <summary>
    /// Response body wrapping a single Prestador in its PRESTADOR property.
    /// </summary>
    public class PrestadorResponse : BasicResponse
    {
        #region JSON Properties

        public Prestador PRESTADOR { get; set; }

        #endregion
    }
}
