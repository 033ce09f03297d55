namespace LORRERA.Services.Responses
{
    /// <summary>
    /// Holds a phone area code, a phone number and a CPF/CNPJ number, all as strings.
    /// </summary>
    public class Prestador
    {
        public string NR_DDD_TELEFONE { get; set; }

        public string NR_TELEFONE { get; set; }

        public string NR_CPF_CNPJ_CENTRALIZ { get; set; }
    }
}
