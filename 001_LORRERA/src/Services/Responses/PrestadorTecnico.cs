/*
 * Technician record deserialized by Newtonsoft.Json, with helper members marked JsonIgnore that
 * derive display values. NumberOfVisits is set locally and drives a formatted count and a badge
 * color. The absence list drives PrestadorAusente, the first absence's UUID and the number of days
 * until that absence ends. Of this class's setters, only LISTA_PRESTADOR_AUSENCIA raises
 * PropertyChanged.
 */
namespace LORRERA.Services.Responses
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using Annotations;
    using Converters;
    using Effects;
    using Newtonsoft.Json;
    using Xamarin.Forms;

    public class PrestadorTecnico : INotifyPropertyChanged
    {
        #region Other Properties

        /// <summary>
        /// Local count, not part of the JSON; setting it raises no change event, so
        /// NumberOfVisitsStr and ColorOfVisits do not notify bindings.
        /// </summary>
        [JsonIgnore]
        public int NumberOfVisits { get; set; }

        [JsonIgnore]
        public FormattedString NumberOfVisitsStr
        {
            // Builds a new FormattedString on each read, with one black 14-point span holding the
            // count.
            get
            {
                var res = new FormattedString();
                res.Spans.Add(new Span { FontSize = 14, Text = NumberOfVisits.ToString(), ForegroundColor = Color.Black });
                return res;
            }
        }

        [JsonIgnore]
        public BadgeColor ColorOfVisits
        {
            get
            {
                // Cyan for one or more visits; zero or a negative count gives Orange.
                if (NumberOfVisits > 0)
                {
                    return BadgeColor.Cyan;
                }

                return BadgeColor.Orange;
            }
        }

        #endregion

        #region JSON Properties

        private string _perfilBucketAws;

        public string CD_GRUPO_PRESTADOR_TEC { set; get; }

        public string DS_EMAIL { set; get; }

        // Alguns esvaziam, ou colocam em maisculo
        [JsonConverter(typeof(BooleanJsonConverter))]
        public int? FL_ATIVO { set; get; }

        public GrupoPrestadorTec GRUPO_PRESTADOR_TEC { set; get; }

        public string ID_PERFIL_TECNICO { set; get; }

        public string ID_PRESTADOR { set; get; }

        public string ID_PRESTADOR_TECNICO { set; get; }

        public string NM_PRESTADOR_TECNICO { set; get; }

        public string NR_CELULAR { set; get; }

        public string NR_CPF { set; get; }

        public string NR_DDD_CELULAR { set; get; }

        public string NR_DDD_TELEFONE { set; get; }

        public string NR_TELEFONE { set; get; }

        public PerfilTecnico PERFIL_TECNICO { set; get; }

        public string CD_TOKEN { set; get; }

        public string CD_UF { set; get; }

        public string DS_BAIRRO { set; get; }

        public string DS_CIDADE { set; get; }

        public string DS_ENDERECO { set; get; }

        // Sempre vem null, do java.
        public string DS_IMG_PERFIL { set; get; }

        public string DS_SENHA { set; get; }

        public string DT_CADASTRO { set; get; }

        public string DT_EXPIRA_TOKEN { set; get; }

        public string NR_CNPJ { set; get; }

        public string DS_COMPLEMENTO { set; get; }

        public string NR_CEP { set; get; }

        public string NR_ENDERECO { set; get; }

        public double? NR_LATITUDE { set; get; }

        public double? NR_LONGITUDE { set; get; }

        public double? NR_LATITUDE_MOB { set; get; }

        public double? NR_LONGITUDE_MOB { set; get; }

        public string NR_RG { set; get; }

        public string PERFIL_BUCKET_AWS
        {
            get
            {
                // A null or empty stored value reads back as "about:blank", so serialization
                // writes that text rather than an empty value.
                if (!string.IsNullOrEmpty(_perfilBucketAws))
                {
                    return _perfilBucketAws;
                }
                return "about:blank";
            }

            set => _perfilBucketAws = value;
        }

        public Prestador PRESTADOR { get; set; }

        public class GrupoPrestadorTec
        {
            public string dsGrupoPrestadorTec { get; set; }
        }

        public class PerfilTecnico
        {
            public string DS_PERFIL_TECNICO { get; set; }
        }

        // Isso não vem do servidor,é atualizado internamente
        [JsonIgnore]
        public List<PrestadorAusencia> _LISTA_PRESTADOR_AUSENCIA { get; set; }

        /// <summary>
        /// JSON reads and writes go through this property, because the backing property is
        /// JsonIgnore. Setting it raises PropertyChanged under this name only, not for
        /// PrestadorAusente or the properties derived from it.
        /// </summary>
        public List<PrestadorAusencia> LISTA_PRESTADOR_AUSENCIA
        {
            get => this._LISTA_PRESTADOR_AUSENCIA;
            set
            {
                this._LISTA_PRESTADOR_AUSENCIA = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LISTA_PRESTADOR_AUSENCIA)));
            }
        }

        /// <summary>
        /// True only for a non-null list with at least one entry, which makes the two properties
        /// below safe to index at [0].
        /// </summary>
        [JsonIgnore]
        public bool PrestadorAusente => this.LISTA_PRESTADOR_AUSENCIA is not null && this.LISTA_PRESTADOR_AUSENCIA.Count > 0;

        [JsonIgnore]
        public string PrestadorAusenteUUID => this.PrestadorAusente ? this.LISTA_PRESTADOR_AUSENCIA[0].UUID_PRESTADOR_AUSENCIA : null;

        /// <summary>
        /// Only the first absence counts, and time of day is dropped. An end date three days after
        /// today gives "3", an end today gives "0" and a past end gives a negative number.
        /// </summary>
        [JsonIgnore]
        public string FimPrestadorAusente => this.PrestadorAusente ? (this.LISTA_PRESTADOR_AUSENCIA[0].DT_FIM_AUSENCIA.Date - DateTime.Now.Date).Days.ToString() : null;

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the caller's member name when none is passed.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
