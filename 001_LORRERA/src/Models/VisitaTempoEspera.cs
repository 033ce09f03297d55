/*
 * Holds a visit identifier with the date and time its waiting period started.
 */
using System;

namespace LORRERA.Models
{
    public class VisitaTempoEspera
    {
        public String IdVisitaLorreRa { get; set; }
        public DateTime DataInicioTempEspera { get; set; }
    }
}
