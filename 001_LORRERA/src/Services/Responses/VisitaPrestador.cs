/*
 * Models one provider visit that is read from and written back as JSON, and also serves as an
 * object that Xamarin.Forms binds to, with setters raising PropertyChanged by hand. Nested types
 * carry the visit's parts: tasks and their costs, materials, photos, the address, the time period
 * and the service call. Location helpers compare a device position with the visit address. They
 * combine that with ID_STATUS_MOBILE and the TECNICO_* flags to decide whether an arrival or
 * departure event is due. The FormattedString display properties read ENDERECO_VISITA, CHAMADO and
 * TIPO_VISITA without null checks, so those must be filled before any binding reads them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Newtonsoft.Json;
using PCLStorage;
using Plugin.Connectivity;
using ReactiveUI;
using SignaturePad.Forms;
using SkiaSharp;
using LORRERA.API.Models;
using LORRERA.Annotations;
using LORRERA.Converters;
using LORRERA.Services.Responses;
using LORRERA;
using LORRERA.API;
using LORRERA.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Location = Xamarin.Essentials.Location;
using Unit = System.Reactive.Unit;
using Xamarin.CommunityToolkit.Extensions;
using LORRERA.Services;
using static LORRERA.Services.Responses.VisitaPrestador;

namespace LORRERA.Services.Responses
{
	public class VisitaPrestador : ITimeAware, INotifyPropertyChanged
	{
		/// <summary>
		/// Attachments keyed by status, held on the device only and left out of the JSON.
		/// </summary>
		[JsonIgnore]
		public IDictionary<StatusMobile, AnexoVisita> Anexos;
		[JsonIgnore]
		public StatusMobile NextStatus;

		public int QTD_IMAGENS_AGENDAMENTO { get; set; }
		public string IMAGEM_AGENDAMENTO_THUMB { get; set; }

		/// <summary>
		/// Catalog entry for a kind of scheduling photo, tied to a visit type through
		/// ID_TIPO_VISITA.
		/// </summary>
		public class TipoFotoAgendamento
		{
			public int ID_TIPO_IMAGEM_AGENDAMENTO { get; set; }
			public int ID_TIPO_VISITA { get; set; }
			public string TITULO { get; set; }
			public string DESCRICAO { get; set; }
		}

		/// <summary>
		/// A scheduling photo or video. IS_IMAGEM and IS_VIDEO compare TIPO exactly and
		/// case-sensitively, so any other TIPO value makes both false.
		/// </summary>
		public class FotoAgendamento : INotifyPropertyChanged
		{
			public string ID_VISITA_TAKI { get; set; }
			public int? ID_IMAGEM_AGENDAMENTO { get; set; }
			public int ID_TIPO_IMAGEM_AGENDAMENTO { get; set; }
			public string UUID_IMAGEM_AGENDAMENTO { get; set; }

			[JsonIgnore]
			public string TITLE { get; set; }

			public string TIPO { get; set; }

			[JsonIgnore]
			public bool IS_IMAGEM => TIPO == "imagem";

			[JsonIgnore]
			public bool IS_VIDEO => TIPO == "video";

			/// <summary>
			/// Nullable, so null is a third state alongside true and false.
			/// </summary>
			public bool? UTIL { get; set; }

			public string COMENTARIO { get; set; }
			public string PUBLIC_URL { get; set; }
			public string THUMBNAIL_URL { get; set; }

			public event PropertyChangedEventHandler PropertyChanged;

			[NotifyPropertyChangedInvocator]
			protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Gives a position only when the address and both coordinates are present, and null
		/// otherwise. The float coordinates are widened to double for Xamarin.Essentials.
		/// </summary>
		public Location GetLocation()
		{
			if (ENDERECO_VISITA != null)
			{
				if (ENDERECO_VISITA.NR_LATITUDE != null)
				{
					if (ENDERECO_VISITA.NR_LONGITUDE != null)
					{
						return new Location(Convert.ToDouble(ENDERECO_VISITA.NR_LATITUDE.Value), Convert.ToDouble(ENDERECO_VISITA.NR_LONGITUDE.Value));
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Counts as on site when the straight-line distance is under 0.1 km (100 m). A visit
		/// without coordinates is never on site.
		/// </summary>
		public bool InLocal(double latitude, double longitude)
		{
			var currentLocation = GetLocation();

			if (currentLocation == null)
			{
				return false;
			}

			var newLocation = new Location(Convert.ToDouble(latitude), Convert.ToDouble(longitude));

			var distance = Location.CalculateDistance(currentLocation, newLocation, DistanceUnits.Kilometers);

			// The comparison is strict: 0.05 km gives true, while exactly 0.1 km counts as away.
			return distance < 0.1;
		}

		/// <summary>
		/// An arrival is due only while the status is A_CAMINHO or DISTRIBUIDO, TECNICO_NO_LOCAL is
		/// still false and the position is within range. Once TECNICO_NO_LOCAL is true, later calls
		/// return false.
		/// </summary>
		public bool CheckIfNeedEventInLocal(double latitude, double longitude)
		{
			if (ID_STATUS_MOBILE != StatusMobile.A_CAMINHO && ID_STATUS_MOBILE != StatusMobile.DISTRIBUIDO)
			{
				return false;
			}

			if (TECNICO_NO_LOCAL)
			{
				return false;
			}

			if (!InLocal(latitude, longitude))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// A departure is due only while the service is started or waiting at the client,
		/// TECNICO_SAIU_DO_LOCAL is false and the position is out of range. InLocal is false when
		/// the visit has no coordinates, so such a visit yields true here once status and flag
		/// allow.
		/// </summary>
		public bool CheckIfNeedEventOutLocal(double latitude, double longitude)
		{
			if (ID_STATUS_MOBILE != StatusMobile.SERVICO_INICIADO && ID_STATUS_MOBILE != StatusMobile.EM_ESPERA_NO_CLIENTE)
			{
				return false;
			}

			if (TECNICO_SAIU_DO_LOCAL)
			{
				return false;
			}

			if (InLocal(latitude, longitude))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Sums the CDF value of every task whose status is not 3. A null list and an empty
		/// list both give zero.
		/// </summary>
		public decimal VALOR_TOTAL_TAREFAS_CDF => LISTA_TAREFAS != null ? LISTA_TAREFAS.Sum(tarefa =>
		{
			// Example: task A with status 1 and a CDF of 10, and task B with status 3 and a CDF of
			// 5, give 10.
			return tarefa.ID_TAREFA_STATUS != 3 ? tarefa.VALOR_CDF : decimal.Zero;
		}) : decimal.Zero;


		/// <summary>
		/// Raised directly by each notifying setter. Only some properties raise it, and derived
		/// getters never do.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Two visits are equal exactly when their ID_VISITA_TAKI strings are equal, so two visits
		/// with null ids also compare equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			var result = obj as VisitaPrestador;

			return result != null && result.ID_VISITA_TAKI == ID_VISITA_TAKI;
		}

		/// <summary>
		/// Requires a non-null ID_VISITA_TAKI, since GetHashCode is called on it. Hash sets and
		/// dictionaries of visits therefore need the id filled in.
		/// </summary>
		public override int GetHashCode()
		{
			return ID_VISITA_TAKI.GetHashCode();
		}

		/// <summary>
		/// Commands are assigned by the owning page model and are never serialized.
		/// </summary>
		[JsonIgnore]
		public ICommand AcceptCommand { get; set; }

		[JsonIgnore]
		public ICommand RejectCommand { get; set; }

		[JsonIgnore]
		public ICommand DetailsCommand { get; set; }

		/// <summary>
		/// Indica se a visita está com o correto status para permitir o início da visita (o prestador ter chegado no ponto).
		/// </summary>
		[JsonIgnore]
		public bool IsHoraInicioEnabled
		{
			get
			{
				// Only the DISTRIBUIDO status can enable the start. Every other status returns
				// false at the end.
				var dorvoLioEnabled = ID_STATUS_MOBILE == StatusMobile.DISTRIBUIDO;

				if (dorvoLioEnabled)
				{
					if (VISITA_PERIODO != null)
					{
						var currentDate = DateTime.Today;

						var currentTime = DateTime.Now.TimeOfDay;

						var schedules = VISITA_PERIODO.Schedules();

						// The start window closes 14:59 before the period ends. For period 1,
						// which ends at 11:59:59, the cutoff is 11:45:00. For an unknown period
						// id, Schedules returns zeros, so the cutoff is -00:14:59 and any time on
						// the visit day disables the start.
						var maxTime = schedules?.Item2.Subtract(TimeSpan.Parse("00:14:59"));

						// The time cutoff applies only when the visit's date is today. Visits on
						// other dates pass the time check.
						if (Date == currentDate)
						{
							if (currentTime > maxTime)
							{
								return false;
							}
						}
					}

					// Without a VISITA_PERIODO, the DISTRIBUIDO status alone enables the start.
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Broader than IsHoraInicioEnabled: A_CAMINHO also qualifies, and there is no time window.
		/// </summary>
		[JsonIgnore]
		public bool IsHoraInicioRouterEnabled
		{
			get
			{
				return ID_STATUS_MOBILE == StatusMobile.DISTRIBUIDO || ID_STATUS_MOBILE == StatusMobile.A_CAMINHO;
			}
		}

		/// <summary>
		/// Both _DS_HORARIO and DS_HORARIO are public and not JsonIgnore, so each is written as its
		/// own JSON property.
		/// </summary>
		public string _DS_HORARIO { get; set; }

		public string DS_HORARIO
		{
			get { return _DS_HORARIO; }
			set
			{
				_DS_HORARIO = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(_DS_HORARIO)));
			}
		}

		/// <summary>
		/// Always false, so anything bound to it stays hidden.
		/// </summary>
		public bool ExibeHorario => false;

		/// <summary>
		/// True when the visit's central date is on or before midnight of the date that AddWorkdays
		/// returns for today plus 1. The comparison uses that midnight, so a visit at 10:00 on that
		/// same date is greater and gives false.
		/// </summary>
		[JsonIgnore]
		public bool IsScheduleConfirmDate
		{
			get
			{
				var dataCentral = DATA_CENTRAL_VISITA;

				var newDate = DorvoLio.Utils.Utils.AddWorkdays(DateTime.Today.Date, 1);

				// The implicit DateTime-to-DateTimeOffset conversion applies the local offset
				// unless the value's Kind is UTC.
				var newDateoffset = (DateTimeOffset) newDate;

				// A missing central date never confirms.
				return dataCentral != null && dataCentral <= newDateoffset;
			}
		}

		/// <summary>
		/// Builds a bold caption followed by the address. Street, number and complement are joined
		/// with "," (no space), and empty entries are dropped. That group is then joined with " - "
		/// to the neighborhood and to "city/state CEP: zip". Throws when ENDERECO_VISITA is null.
		/// </summary>
		[JsonIgnore]
		public FormattedString EnderecoFormatado
		{
			get
			{
				var label = new FormattedString();

				label.Spans.Add(new Span { FontSize = 12, ForegroundColor = Color.Black, FontAttributes = FontAttributes.Bold, Text = "ENDEREÇO: " });

				// The street entry is kept even when both street fields are empty, because it
				// still holds the separating space. A null BAIRRO becomes an empty segment between
				// two " - " separators.
				var enderecoParts = new List<string>
				{
					string.Join(
						",",
						new List<string>
						{
							$"{ENDERECO_VISITA.TIPO_LOGRADOURO} {ENDERECO_VISITA.LOGRADOURO}",
							$"{ENDERECO_VISITA.NUMERO ?? ""}",
							$"{ENDERECO_VISITA.COMPLEMENTO}",
						}.Where(x => !string.IsNullOrEmpty(x))
					),
					ENDERECO_VISITA.BAIRRO,
					$"{ENDERECO_VISITA.MUNICIPIO}/{ENDERECO_VISITA.ESTADO} CEP: {ENDERECO_VISITA.CEP}",
				};

				label.Spans.Add(new Span
				{
					FontSize = 12,
					ForegroundColor = Color.Black,
					Text = string.Join(" - ", enderecoParts)
				});

				return label;
			}
		}

		/// <summary>
		/// Shows the complement only when the corporate client name contains one of two fixed
		/// substrings, matched case-sensitively. Otherwise it shows the "Não disponível" text. Both
		/// strings convert implicitly to FormattedString. Requires CHAMADO, CLIENTE_CORPORATIVO and
		/// its NOME to be non-null.
		/// </summary>
		[JsonIgnore]
		public FormattedString ComplementoFormatado
		{
			get
			{
				if (CHAMADO.CLIENTE_CORPORATIVO.NOME.Contains("FLAMARA") || CHAMADO.CLIENTE_CORPORATIVO.NOME.Contains("VAPORIS"))
				{
					return ENDERECO_VISITA.COMPLEMENTO;
				}
				else
				{
					return "Não disponível";
				}
			}
		}

		/// <summary>
		/// Same bold-caption layout as EnderecoFormatado, but the text comes from EnderecoDinamico.
		/// </summary>
		[JsonIgnore]
		public FormattedString EnderecoDinamicoFormatado
		{
			get
			{
				var label = new FormattedString();

				label.Spans.Add(new Span { FontSize = 12, ForegroundColor = Color.Black, FontAttributes = FontAttributes.Bold, Text = "ENDEREÇO: " });
				label.Spans.Add(new Span { FontSize = 12, ForegroundColor = Color.Black, Text = EnderecoDinamico });

				return label;
			}
		}

		/// <summary>
		/// Before the start time is known, the number and complement are hidden. They appear once
		/// HORA_INICIO has a value or has been edited through HORA_INICIO_BINDING.
		/// </summary>
		[JsonIgnore]
		public string EnderecoDinamico
		{
			get
			{
				var enderecoParts = new List<string>();

				// Both conditions must hold to hide the details. An empty HORA_INICIO that was
				// cleared through the UI still counts as started, because IsDirtyHoraInicio stays
				// true.
				if (string.IsNullOrEmpty(HORA_INICIO) && !IsDirtyHoraInicio)
				{
					enderecoParts = new List<string>
					{
						string.Join(
							",",
							new List<string>
							{
								$"{ENDERECO_VISITA.TIPO_LOGRADOURO} {ENDERECO_VISITA.LOGRADOURO}".TrimStart()
							}.Where(x => !string.IsNullOrEmpty(x))
						),
						ENDERECO_VISITA.BAIRRO,
						$"{ENDERECO_VISITA.MUNICIPIO}/{ENDERECO_VISITA.ESTADO} CEP: {ENDERECO_VISITA.CEP}",
					};
				}
				else
				{
					enderecoParts = new List<string>
					{
						string.Join(
							",",
							new List<string>
							{
								$"{ENDERECO_VISITA.TIPO_LOGRADOURO} {ENDERECO_VISITA.LOGRADOURO}".TrimStart(),
								$"{ENDERECO_VISITA.NUMERO ?? ""}",
								$"{ENDERECO_VISITA.COMPLEMENTO}",
							}.Where(x => !string.IsNullOrEmpty(x))
						),
						ENDERECO_VISITA.BAIRRO,
						$"{ENDERECO_VISITA.MUNICIPIO}/{ENDERECO_VISITA.ESTADO} CEP: {ENDERECO_VISITA.CEP}",
					};
				}

				return string.Join(" - ", enderecoParts);
			}
		}

		[JsonIgnore]
		public FormattedString TipoFormatado
		{
			get
			{
				var label = new FormattedString();

				label.Spans.Add(new Span { FontSize = 12, FontAttributes = FontAttributes.Bold, ForegroundColor = Color.Black, Text = "TIPO: " });
				label.Spans.Add(new Span { FontSize = 12, ForegroundColor = Color.Black, Text = TIPO_VISITA.NOME });

				return label;
			}
		}

		[JsonIgnore]
		public FormattedString ChamadoFormatado
		{
			get
			{
				var label = new FormattedString();

				label.Spans.Add(new Span { FontSize = 12, FontAttributes = FontAttributes.Bold, ForegroundColor = Color.Black, Text = "CHAMADO: " });
				label.Spans.Add(new Span { FontSize = 12, ForegroundColor = Color.Black, Text = ID_CHAMADO });

				return label;
			}
		}


		/// <summary>
		/// Shortens the client name to at most its first two space-separated words. For example, "A
		/// B C D" splits into "A", "B" and "C D", and the result is "A B".
		/// </summary>
		[JsonIgnore]
		public string NomeDinamico
		{
			get
			{
				var name = CHAMADO.NOME;

				// is not empty
				if (!string.IsNullOrWhiteSpace(name))
				{
					// The split is on single spaces, so a double space makes an empty part. For
					// example, "A  B" yields "A" and "" and "B", and the result is "A " with a
					// trailing space.
					var parts = name.Split(new[] { ' ' }, 3);

					if (parts.Length > 2)
					{
						// we only consider the name and last name
						parts = parts.Take(2).ToArray();
					}

					return string.Join(" ", parts);
				}

				return "";
			}
		}

		/// <summary>
		/// When the name is blank, only the caption span is added.
		/// </summary>
		[JsonIgnore]
		public FormattedString NomeFormatado
		{
			get
			{
				var label = new FormattedString();

				label.Spans.Add(new Span { FontSize = 12, FontAttributes = FontAttributes.Bold, ForegroundColor = Color.Black, Text = "NOME: " });

				if (!string.IsNullOrWhiteSpace(CHAMADO.NOME))
				{
					label.Spans.Add(new Span { FontSize = 12, ForegroundColor = Color.Black, Text = NomeDinamico });
				}

				return label;
			}
		}

		[JsonIgnore]
		public FormattedString ValorFormatado
		{
			get
			{
				var label = new FormattedString();

				label.Spans.Add(new Span { FontSize = 12, FontAttributes = FontAttributes.Bold, ForegroundColor = Color.Black, Text = "VALOR: " });
				// Formats the float total as Brazilian currency, so 1234.5 appears as "R$
				// 1.234,50" whatever the device culture is.
				label.Spans.Add(new Span { FontSize = 12, ForegroundColor = Color.Black, Text = VL_TOTAL.ToString("C", new CultureInfo("pt-BR")) });

				return label;
			}
		}

		/// <summary>
		/// Throws when CHAMADO or its CLIENTE_CORPORATIVO is null.
		/// </summary>
		[JsonIgnore]
		public FormattedString ClienteCorporativoFormatado
		{
			get
			{
				var label = new FormattedString();

				label.Spans.Add(new Span { FontSize = 12, FontAttributes = FontAttributes.Bold, ForegroundColor = Color.Black, Text = "CLIENTE CORPORATIVO: " });
				label.Spans.Add(new Span { FontSize = 12, ForegroundColor = Color.Black, Text = CHAMADO.CLIENTE_CORPORATIVO.NOME });

				return label;
			}
		}

		[JsonIgnore]
		public FormattedString TempoMedioFormatado
		{
			get
			{
				var label = new FormattedString();

				label.Spans.Add(new Span { FontSize = 12, FontAttributes = FontAttributes.Bold, ForegroundColor = Color.Black, Text = "TEMPO MÉDIO: " });
				label.Spans.Add(new Span { FontSize = 12, ForegroundColor = Color.Black, Text = TEMPO_MEDIO });

				return label;
			}
		}

		/// <summary>
		/// Lighter variant with the time in parentheses, for example "(Tempo médio 30min)" when
		/// TEMPO_MEDIO is "30min".
		/// </summary>
		[JsonIgnore]
		public FormattedString TempoMedioFormatadoSimples
		{
			get
			{
				var label = new FormattedString();

				label.Spans.Add(new Span { FontSize = 11, ForegroundColor = Color.Black, Text = "(Tempo médio " });
				label.Spans.Add(new Span { FontSize = 11, ForegroundColor = Color.Black, Text = TEMPO_MEDIO });
				label.Spans.Add(new Span { FontSize = 11, ForegroundColor = Color.Black, Text = ")" });

				return label;
			}
		}

		[JsonIgnore]
		public FormattedString HoraInicioFormatado
		{
			get
			{
				var label = new FormattedString();

				label.Spans.Add(new Span { FontSize = 12, FontAttributes = FontAttributes.Bold, ForegroundColor = Color.Black, Text = "HORÁRIO DE INÍCIO: " });
				label.Spans.Add(new Span { FontSize = 12, ForegroundColor = Color.Black, Text = HORA_INICIO });

				return label;
			}
		}

		[JsonIgnore]
		public string TempoSLAFormatado
		{
			// For example, an SLA of 45 gives "45min", and a missing SLA gives an empty string.
			get { return !TIPO_VISITA.QT_PREVISAO_SLA.HasValue ? "" : $"{TIPO_VISITA.QT_PREVISAO_SLA.Value}min"; }
		}

		[JsonIgnore]
		public ICommand CallBaseCommand { get; set; }

		public DateTimeOffset? DATA_CENTRAL_VISITA { get; set; } // "yyyy-MM-ddTHH:mm:ssZ",
		public Endereco ENDERECO_VISITA { get; set; }
		/// <summary>
		/// Private backing property. The public IsGroupedTask setter stores the value and notifies
		/// bindings.
		/// </summary>
		bool _IsGroupedTask { get; set; }
		public bool IsGroupedTask
		{
			get => _IsGroupedTask;
			set
			{
				_IsGroupedTask = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsGroupedTask)));
			}
		}
		public string ID_CHAMADO { get; set; }
		public string ID_ENDERECO_VISITA { get; set; }
		public string ID_PRESTADOR_TECNICO { get; set; }
		public int? ID_TIPO_VISITA { get; set; }
		public int? ID_VISITA_PERIODO { get; set; }
		public int? ID_VISITA_PRESTADOR { get; set; }

		/// <summary>
		/// Private backing property, so Newtonsoft sees only ID_STATUS_MOBILE in the JSON. Status
		/// and IsPerda are read-only views of the same value.
		/// </summary>
		private StatusMobile _ID_STATUS_MOBILE { get; set; }
		[JsonIgnore] public StatusMobile Status => ID_STATUS_MOBILE;
		[JsonIgnore] public bool IsPerda => ID_STATUS_MOBILE == StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE || ID_STATUS_MOBILE == StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO;
		/// <summary>
		/// The setter notifies only ID_STATUS_MOBILE. Bindings on Status, IsPerda,
		/// IsHoraInicioEnabled, FL_ENCAIXE or DS_ENCAIXE are not refreshed by it.
		/// </summary>
		public StatusMobile ID_STATUS_MOBILE
		{
			get => _ID_STATUS_MOBILE;
			set
			{
				_ID_STATUS_MOBILE = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ID_STATUS_MOBILE)));
			}
		}
		public string ID_VISITA_TAKI { get; set; }
		public float QT_KM { get; set; }
		public string CONTROLE_CRM { get; set; }
		public TipoVisita TIPO_VISITA { get; set; }
		public VisitaPeriodo VISITA_PERIODO { get; set; }
		public VisitaStatus VISITA_STATUS { get; set; }
		public float VL_KM { get; set; }
		public float VL_TOTAL { get; set; }
		public float VL_VISITA { get; set; }
		public int? NR_ORDEM_VISITA { get; set; }
		public Chamado CHAMADO { get; set; }
		public string ID_QUESTIONARIO_PREVISITA { get; set; }
		public string ID_QUESTIONARIO_POSVISITA { get; set; }
		public string ID_QUESTIONARIO_VISITAPERDIDA { get; set; }
		public string ID_QUESTIONARIO_VISITAPERDIDA_DEFEITOPRODUTO { get; set; }

		/// <summary>
		/// Each FL_RSP_QUEST_* value is an int flag where 1 means the questionnaire was answered.
		/// QuestionarioRespondido reads the backing fields directly.
		/// </summary>
		private int _questionarioVisitaIniciada;
		public int FL_RSP_QUEST_PREVISITA
		{
			get => _questionarioVisitaIniciada;
			set
			{
				_questionarioVisitaIniciada = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FL_RSP_QUEST_PREVISITA)));
			}
		}

		private int _questionarioVisitaFinalizada;
		public int FL_RSP_QUEST_POSVISITA
		{
			get => _questionarioVisitaFinalizada;
			set
			{
				_questionarioVisitaFinalizada = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FL_RSP_QUEST_POSVISITA)));
			}
		}

		private int _questionarioVisitaPerdida;
		public int FL_RSP_QUEST_VISITAPERDIDA
		{
			get => _questionarioVisitaPerdida;
			set
			{
				_questionarioVisitaPerdida = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FL_RSP_QUEST_VISITAPERDIDA)));
			}
		}

		private int _questionarioVisitaPerdidaDefeitoProduto;
		public int FL_RSP_QUEST_DEFEITOPRODUTO
		{
			get => _questionarioVisitaPerdidaDefeitoProduto;
			set
			{
				_questionarioVisitaPerdidaDefeitoProduto = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FL_RSP_QUEST_DEFEITOPRODUTO)));
			}
		}

		/// <summary>
		/// Any value other than 1 counts as unanswered. Statuses with no questionnaire return true,
		/// so they never wait on one.
		/// </summary>
		public bool QuestionarioRespondido(StatusMobile status)
		{
			switch (status)
			{
				case StatusMobile.SERVICO_INICIADO:
					return _questionarioVisitaIniciada == 1;
				case StatusMobile.SERVICO_FINALIZADO:
					return _questionarioVisitaFinalizada == 1;
				case StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO:
					return _questionarioVisitaPerdidaDefeitoProduto == 1;
				case StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE:
					return _questionarioVisitaPerdida == 1;
			}

			return true;
		}

		/// <summary>
		/// Marks the status's questionnaire answered, the flag QuestionarioRespondido reads; other
		/// statuses have none.
		/// </summary>
		public void MarcarQuestionarioRespondido(StatusMobile status)
		{
			// Sets the flags through the public setters rather than the fields, so bindings are
			// notified. Statuses outside the four cases change nothing.
			switch (status)
			{
				case StatusMobile.SERVICO_INICIADO: FL_RSP_QUEST_PREVISITA = 1; break;
				case StatusMobile.SERVICO_FINALIZADO: FL_RSP_QUEST_POSVISITA = 1; break;
				case StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO: FL_RSP_QUEST_DEFEITOPRODUTO = 1; break;
				case StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE: FL_RSP_QUEST_VISITAPERDIDA = 1; break;
			}
		}

		/// <summary>
		/// Falls back to today when there is no central date. Otherwise it takes the date part in
		/// the value's own stored offset, without converting to local time.
		/// </summary>
		public DateTime Date
		{
			get
			{
				if (DATA_CENTRAL_VISITA == null) return DateTime.Today;

				var value = (DateTimeOffset)DATA_CENTRAL_VISITA;

				return value.Date;
			}
		}

		public string DS_CONS_GERAIS { get; set; }
		public string ID_CLIENTE_CORPORATIVO { get; set; }
		/// <summary>
		/// Explicit JSON names: LastUpdate maps to "last_update" and HasSyncErrors to
		/// "has_sync_error".
		/// </summary>
		[JsonProperty("DS_RESTRICAO_HORARIO")]
		public string DS_RESTRICAO_HORARIO { get; set; }
		[JsonProperty("last_update")]
		public string LastUpdate { get; set; }
		[JsonProperty("has_sync_error")]
		public bool HasSyncErrors { get; set; }
		public string TEMPO_MEDIO { get; set; }

		/// <summary>
		/// Set only by HORA_INICIO_BINDING and never cleared in this class. EnderecoDinamico reads
		/// it.
		/// </summary>
		[JsonIgnore]
		public bool IsDirtyHoraInicio { get; set; }

		[JsonIgnore]
		public string _HORA_INICIO { get; set; }
		/// <summary>
		/// The plain setter, used by JSON and by code, does not mark the time as edited.
		/// _HORA_INICIO is JsonIgnore, so only this name is serialized.
		/// </summary>
		public string HORA_INICIO
		{
			get => _HORA_INICIO;
			set
			{
				_HORA_INICIO = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HORA_INICIO)));
			}
		}

		/// <summary>
		/// The UI path for the same value. It flags the edit and raises the change under
		/// HORA_INICIO, so bindings on either name refresh.
		/// </summary>
		[JsonIgnore]
		public string HORA_INICIO_BINDING
		{
			get => _HORA_INICIO;
			set
			{
				_HORA_INICIO = value;
				IsDirtyHoraInicio = true;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HORA_INICIO)));
			}
		}

		/// <summary>
		/// Throws when TIPO_VISITA is null. When the visit is not emergency, it also needs
		/// VISITA_PERIODO. ToLower follows the current culture.
		/// </summary>
		public string GetVisitaPeriodoDescricao()
		{
			if (TIPO_VISITA.FL_EMERGENCIAL == 1)
				return "emergencial";

			return VISITA_PERIODO.DESCRICAO.ToLower();
		}

		/// <summary>
		/// Emergency visits take priority. Otherwise the visit's own ID_VISITA_PERIODO selects a
		/// color for ids 1 to 4, and any other value, including null, falls through to the default.
		/// </summary>
		public Color GetVisitaPeriodoColor()
		{
			if (TIPO_VISITA.FL_EMERGENCIAL == 1)
				return Color.Red;

			switch (ID_VISITA_PERIODO)
			{
				case 1: return Color.FromHex("#c69100");
				case 2: return Color.FromHex("#ee6500");
				case 3: return Color.FromHex("#160072");
				case 4: return Color.FromHex("#007d5e");
			}

			return Color.FromHex("#000");
		}
		[JsonIgnore]
		public bool _TECNICO_NO_LOCAL { get; set; }
		public bool TECNICO_NO_LOCAL
		{
			get => _TECNICO_NO_LOCAL;
			set
			{
				_TECNICO_NO_LOCAL = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TECNICO_NO_LOCAL)));
			}
		}

		/// <summary>
		/// Unlike TECNICO_NO_LOCAL, this flag raises no change notification.
		/// </summary>
		public bool TECNICO_SAIU_DO_LOCAL { get; set; }

		[JsonIgnore]
		public bool _FL_ENCAIXE { get; set; }
		/// <summary>
		/// The getter returns the stored flag only while IsHoraInicioEnabled holds. For example,
		/// after setting it to true on an A_CAMINHO visit it reads false, and that gated value is
		/// what gets serialized.
		/// </summary>
		public bool FL_ENCAIXE
		{
			get => _FL_ENCAIXE && IsHoraInicioEnabled;
			set
			{
				_FL_ENCAIXE = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FL_ENCAIXE)));
			}
		}

		[JsonIgnore]
		public string _DS_ENCAIXE { get; set; }
		/// <summary>
		/// Reads as null whenever the start is not enabled, even though the stored text is kept.
		/// </summary>
		public string DS_ENCAIXE
		{
			get => IsHoraInicioEnabled ? _DS_ENCAIXE : null;
			set
			{
				_DS_ENCAIXE = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DS_ENCAIXE)));
			}
		}

		public bool FL_TAREFAS { get; set; }
		[JsonIgnore]
		public IList<TipoTarefa> LISTA_TIPO_TAREFAS { get; set; }
		/// <summary>
		/// Starts empty. Newtonsoft reuses an existing collection and adds to it, but an explicit
		/// null in the JSON still replaces it, which is why VALOR_TOTAL_TAREFAS_CDF checks for
		/// null.
		/// </summary>
		public ObservableCollection<Tarefa> LISTA_TAREFAS { get; set; } = new ObservableCollection<Tarefa>();
		/// <summary>
		/// Ids of the task types scheduled for the visit, as text; read each with GetInt().
		/// </summary>
		public List<string> LST_TAREFA_PROGRAMADA { get; set; }
		public ObservableCollection<Material> LISTA_MATERIAIS { get; set; } = new ObservableCollection<Material>();
		public IList<TarefaImagemOrientacao> LISTA_TAREFAS_IMAGENS_ORIENTACAO { get; set; }
		/// <summary>
		/// Declared as IList but starts as an ObservableCollection, so the UI sees additions made
		/// through this list.
		/// </summary>
		public IList<TarefaImagemArquivo> LISTA_VISITA_TAKI_TAREFA_ARQUIVOS { get; set; } = new ObservableCollection<TarefaImagemArquivo>();

		public PrestadorAusencia PRESTADOR_AUSENCIA { get; set; }

		/// <summary>
		/// Get-only with initializers. They are written to JSON, and Newtonsoft cannot assign them
		/// on read, so these values always stay as given.
		/// </summary>
		public string RequestSource { get; } = "TaOnline";

		public string RequestUuid { get; } = "YOUR_REQUEST_UUID";

		public List<LstVisitaPrestador> LstVisitaPrestador { get; set; } = new List<LstVisitaPrestador>();

		/// <summary>
		/// The "new" event hides BasicResponse's event. Because Material lists
		/// INotifyPropertyChanged itself, bindings made through that interface subscribe to this
		/// event, which QUANTIDADE raises.
		/// </summary>
		public class Material : BasicResponse, INotifyPropertyChanged
		{
			public int? ID_MATERIAL_VISITA { get; set; }

			public int ID_MATERIAL { get; set; }

			public string UUID_MATERIAL_VISITA { get; set; }

			public int _QUANTIDADE { get; set; }

			public int QUANTIDADE
			{
				get { return _QUANTIDADE; }
				set
				{
					_QUANTIDADE = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QUANTIDADE)));
				}
			}

			public string DESCRICAO { get; set; }

			public new event PropertyChangedEventHandler PropertyChanged;

			[NotifyPropertyChangedInvocator]
			protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
			{
				this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}

			/// <summary>
			/// Creates a material with a fresh lowercase GUID as its local key. ID_MATERIAL_VISITA
			/// stays null.
			/// </summary>
			public static Material Create(MaterialResponse materialResponse, int Quantity)
			{
				return new Material()
				{
					UUID_MATERIAL_VISITA = Guid.NewGuid().ToString().ToLower(),
					ID_MATERIAL = materialResponse.id,
					QUANTIDADE = Quantity,
					DESCRICAO = materialResponse.description
				};
			}

			/// <summary>
			/// MemberwiseClone makes a shallow copy, and that copy includes the PropertyChanged
			/// delegate. The clone therefore notifies the same subscribers as the original.
			/// </summary>
			public Material Clone()
			{
				return (Material)this.MemberwiseClone();
			}

			/// <summary>
			/// Copies only the quantity, through the setter, so the target raises its change.
			/// </summary>
			public void Copy(Material material)
			{
				this.QUANTIDADE = material.QUANTIDADE;
			}
		}

		public class MotivoTarefa
		{
			public const int MOTIVO_OUTROS = 12;
			public int ID_TAREFA_MOTIVO { get; set; }

			public string DESCRICAO { get; set; }
		}

		/// <summary>
		/// A task line of the visit. Its CDF and service values are derived from the quantity times
		/// the prices of TIPO_TAREFA.
		/// </summary>
		public class Tarefa : BasicResponse, INotifyPropertyChanged
		{
			public int? ID_VISITA_TAKI_TAREFA { get; set; }

			public int _QUANTIDADE { get; set; }
			public int QUANTIDADE
			{
				get { return _QUANTIDADE; }
				// Raises VALOR_SERVICO as well as QUANTIDADE, so a bound service total refreshes
				// after a quantity edit.
				set
				{
					_QUANTIDADE = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VALOR_SERVICO)));
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QUANTIDADE)));
				}
			}

			public int ID_TIPO_TAREFA { get; set; }

			public string UUID_VISITA_TAKI_TAREFA { get; set; }

			private int _ID_TAREFA_STATUS { get; set; }
			public int ID_TAREFA_STATUS
			{
				get { return _ID_TAREFA_STATUS; }
				// Raises VALOR_CDF along with the status, because a status change decides whether
				// VALOR_TOTAL_TAREFAS_CDF counts this task.
				set
				{
					_ID_TAREFA_STATUS = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VALOR_CDF)));
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ID_TAREFA_STATUS)));
				}
			}

			public int? _ID_TAREFA_MOTIVO { get; set; }
			public int? ID_TAREFA_MOTIVO
			{
				get { return _ID_TAREFA_MOTIVO; }
				set
				{
					_ID_TAREFA_MOTIVO = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ID_TAREFA_MOTIVO)));
				}
			}

			public string _MOTIVO { get; set; }
			public string MOTIVO
			{
				get { return _MOTIVO; }
				set
				{
					_MOTIVO = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MOTIVO)));
				}
			}

			/// <summary>
			/// The int quantity is promoted to decimal, so 3 times 12.50 gives 37.50. Both values
			/// throw when TIPO_TAREFA is null.
			/// </summary>
			public decimal VALOR_CDF => (QUANTIDADE * TIPO_TAREFA.VALOR_CDF);

			public decimal VALOR_SERVICO => (QUANTIDADE * TIPO_TAREFA.VALOR_SERVICO);

			public TipoTarefa TIPO_TAREFA { get; set; }

			/// <summary>
			/// 0 or 1 (whether the task is an additional one); UpdateStatusPageModel flips it for the
			/// scheduled task types when the status is DESLOCAMENTO.
			/// </summary>
			public int ADICIONAL { get; set; }

			public new event PropertyChangedEventHandler PropertyChanged;

			[NotifyPropertyChangedInvocator]
			protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}

			/// <summary>
			/// A new task starts with status 1, a fresh lowercase GUID and the type's id copied
			/// from TipoTarefa. TipoTarefa must be non-null. The initializer's setters fire before
			/// anyone subscribes, so no events reach bindings.
			/// </summary>
			public static Tarefa Create(TipoTarefa TipoTarefa, int Quantity)
			{
				return new Tarefa()
				{
					UUID_VISITA_TAKI_TAREFA = Guid.NewGuid().ToString().ToLower(),
					TIPO_TAREFA = TipoTarefa,
					QUANTIDADE = Quantity,
					ID_TIPO_TAREFA = TipoTarefa.ID_TIPO_TAREFA,
					ID_TAREFA_STATUS = 1
				};
			}

			/// <summary>
			/// Shallow copy: the clone shares TIPO_TAREFA and the PropertyChanged subscribers with
			/// the original.
			/// </summary>
			public Tarefa Clone()
			{
				return (Tarefa)this.MemberwiseClone();
			}

			/// <summary>
			/// Copies the status, reason id, reason text and quantity through their setters, so
			/// each raises its notifications. Identity and type are left untouched.
			/// </summary>
			public void Copy(Tarefa task)
			{
				this.ID_TAREFA_STATUS = task.ID_TAREFA_STATUS;
				this.ID_TAREFA_MOTIVO = task.ID_TAREFA_MOTIVO;
				this.MOTIVO = task.MOTIVO;
				this.QUANTIDADE = task.QUANTIDADE;
			}
		}

		public class TarefaValidacao
		{
			public string NomeTarefa { get; set; }
			public int Quantidade { get; set; }
		}

		public class TarefaImagemArquivo
		{
			public string BUCKET { get; set; }

			public string NOME_ARQUIVO { get; set; }

			public bool SUCESSO { get; set; }

			public string MENSAGEM { get; set; }

			public int? ID_TAREFA_ARQUIVOS { get; set; }

			public int? ID_VISITA_TAKI_TAREFA { get; set; }

			public int ID_TAREFA_IMAGENS_ORIENTACAO { get; set; }

			public int ID_TIPO_TAREFA { get; set; }

			public string UUID_TAREFA_ARQUIVOS { get; set; }

			/// <summary>
			/// Names the file from the task's UUID, the orientation id and a new GUID, for example
			/// "tarefa_&lt;task uuid&gt;_orientacao_7_uuid_&lt;new uuid&gt;.jpg". PUBLIC_URL is set
			/// to the given path.
			/// </summary>
			public static TarefaImagemArquivo Create(TarefaImagemOrientacao tarefaImagemOrientacao, Tarefa tarefa, string path)
			{
				var uuid = Guid.NewGuid().ToString().ToLower();

				return new TarefaImagemArquivo
				{
					NOME_ARQUIVO = $"tarefa_{tarefa.UUID_VISITA_TAKI_TAREFA}_orientacao_{tarefaImagemOrientacao.ID_TAREFA_IMAGENS_ORIENTACAO}_uuid_{uuid}.jpg",
					ID_VISITA_TAKI_TAREFA = tarefa.ID_VISITA_TAKI_TAREFA,
					ID_TIPO_TAREFA = tarefa.ID_TIPO_TAREFA,
					ID_TAREFA_IMAGENS_ORIENTACAO = tarefaImagemOrientacao.ID_TAREFA_IMAGENS_ORIENTACAO,
					UUID_TAREFA_ARQUIVOS = uuid,
					PUBLIC_URL = path
				};
			}

			public string PUBLIC_URL { get; set; }
		}

		/// <summary>
		/// A photo the task type asks for. PhotosList holds the files taken for it on the device
		/// only.
		/// </summary>
		public class TarefaImagemOrientacao
		{
			public int ID_TAREFA_IMAGENS_ORIENTACAO { get; set; }

			public string DESCRICAO { get; set; }

			public int ID_TIPO_TAREFA { get; set; }

			public bool FL_OBRIGATORIO { get; set; }

			public string _TITULO { get; set; }
			/// <summary>
			/// The getter adds " *" for mandatory photos, and the setter stores the raw text.
			/// Setting "Foto" on a mandatory entry reads back "Foto *", and assigning that back
			/// gives "Foto * *".
			/// </summary>
			public string TITULO
			{
				get { return _TITULO + (FL_OBRIGATORIO ? " *" : ""); }
				set
				{
					_TITULO = value;
				}
			}

			[JsonIgnore]
			public ObservableCollection<TarefaImagemArquivo> PhotosList { get; set; }
		}

		public class TipoTarefa
		{
			public int ID_TIPO_TAREFA { get; set; }

			public decimal VALOR_SERVICO { get; set; }

			public decimal VALOR_CDF { get; set; }

			public decimal VALOR_TECNICO { get; set; }

			public string DESCRICAO { get; set; }

			/// <summary>
			/// Stored as an int but read and written through BooleanJsonConverter.
			/// </summary>
			[JsonConverter(typeof(BooleanJsonConverter))]
			public int ATIVO { get; set; }

			public string INFORMACAO { get; set; }

			public List<TarefaImagemOrientacao> LST_TIPO_TAREFA_ORIENTACAO { get; set; }
		}

		/// <summary>
		/// The visit address. NR_LATITUDE and NR_LONGITUDE must both be set for GetLocation to
		/// return a position.
		/// </summary>
		public class Endereco
		{
			public string BAIRRO { get; set; }

			public string CEP { get; set; }

			public string COMPLEMENTO { get; set; }

			public string ESTADO { get; set; }

			public int ID_ENDERECO_VISITA { get; set; }

			public string LOGRADOURO { get; set; }

			public string MUNICIPIO { get; set; }

			public float? NR_LATITUDE { get; set; }

			public float? NR_LONGITUDE { get; set; }

			public string NUMERO { get; set; }

			public string REFERENCIA { get; set; }

			public string TIPO_LOGRADOURO { get; set; }
		}

		public class TipoVisita
		{
			public string NOME { get; set; }

			public int? FL_EMERGENCIAL { get; set; }

			public int? QT_PREVISAO_SLA { get; set; }
		}

		public class VisitaPeriodo
		{
			public int ID_VISITA_PERIODO { get; set; }

			public string DESCRICAO { get; set; }

			/// <summary>
			/// Period ids 1 to 4 map to fixed daily windows ending at :59:59, and id 4 spans the
			/// first two. Any other id leaves both ends at zero. The tuple itself is never null.
			/// </summary>
			public Tuple<TimeSpan, TimeSpan> Schedules()
			{
				TimeSpan periodInit = default, periodEnd = default;

				switch (ID_VISITA_PERIODO)
				{
					case 1:
						periodInit = TimeSpan.Parse("8:00:00");
						periodEnd = TimeSpan.Parse("11:59:59");
						break;
					case 2:
						periodInit = TimeSpan.Parse("12:00:00");
						periodEnd = TimeSpan.Parse("17:59:59");
						break;
					case 3:
						periodInit = TimeSpan.Parse("18:00:00");
						periodEnd = TimeSpan.Parse("23:59:59");
						break;
					case 4:
						periodInit = TimeSpan.Parse("08:00:00");
						periodEnd = TimeSpan.Parse("17:59:59");
						break;
				}

				return Tuple.Create(periodInit, periodEnd);
			}
		}

		public class VisitaStatus
		{
			public string DESCRICAO { get; set; }
		}

		/// <summary>
		/// Service-call data shown on the visit. NOME and CLIENTE_CORPORATIVO.NOME feed the name
		/// and client labels above.
		/// </summary>
		public class Chamado
		{
			public string NOME { get; set; }

			public string CPFCNPJ { get; set; }

			public string NUMERO_CONTRATO { get; set; }

			public string PRODUTO_MODELO { get; set; }

			public string DDD_TELEFONE_CELULAR { get; set; }

			public string TELEFONE_CELULAR { get; set; }

			public ClienteCorporativo CLIENTE_CORPORATIVO { get; set; }

			public Produto PRODUTO { get; set; }

			public class ClienteCorporativo
			{
				public string NOME { get; set; }
			}

			public class Produto
			{
				public ProdutoDescricao PRODUTO_DESCRICAO { get; set; }

				public class ProdutoDescricao
				{
					public string NOME { get; set; }

					public string DESCRICAO { get; set; }
				}
			}
		}
	}

	public static class TarefaProgramadaExtensions
	{
		/// <summary>
		/// A scheduled task type id of LST_TAREFA_PROGRAMADA as a number; throws on text that is not one.
		/// </summary>
		public static int GetInt(this string idTipoTarefa) => int.Parse(idTipoTarefa);
	}
}
