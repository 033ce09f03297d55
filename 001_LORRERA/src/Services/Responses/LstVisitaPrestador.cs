namespace LORRERA.Services.Responses
{
    /// <summary>
    /// Holds one visit identifier, IdVisitaTaki, as a 64-bit integer.
    /// </summary>
    public class LstVisitaPrestador
    {
        public long IdVisitaTaki { get; set; }
    }
}
