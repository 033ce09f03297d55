namespace LORRERA.Services.Responses
{
    using System;

    /// <summary>
    /// One absence record: its UUID and end date, which PrestadorTecnico uses to count the
    /// remaining days.
    /// </summary>
    public class PrestadorAusencia
    {
        #region JSON Properties

        #region Other Properties

        public string UUID_PRESTADOR_AUSENCIA { get; set; }

        public DateTime DT_FIM_AUSENCIA { get; set; }

        #endregion
        #endregion

    }
}
