/*
 * Holds a visit attachment: the answered Questionario, photo strings, a Date with its HasDate
 * flag, a Base64 signature and closing text.
 */
using ReactiveUI;
using System;
using LORRERA.API.ResponseTypes;

namespace LORRERA.API.Models {
    public class AnexoVisita {
        public Questionario Perguntas { get; set; }
        public ReactiveList<string> Fotos { get; set; }
        public DateTime Date { get; set; }
        public bool HasDate { get; set; }
        public string AssinaturaBase64 { get; set; }
        public string ConsideracaoFinal { get; set; }
    }
}
