namespace LORRERA.Services.Responses
{
    using System.Collections.Generic;

    /// <summary>
    /// Holds a ChamadosAtivos count and a list of integer ids; unlike the other responses, it does
    /// not derive from BasicResponse.
    /// </summary>
    public class StatusChamadoResponse
    {
        public int ChamadosAtivos { get; set; }

        public IList<int> ChamadosADistribuir { get; set; }
    }
}
