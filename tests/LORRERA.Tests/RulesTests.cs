/*
 * Pins down the app's input rules with xUnit facts: Entry behaviors that mask typed digits, value
 * converters that turn visits, counts and flags into text, colors and booleans, status predicates
 * on VisitaPrestador, the CDF total of a visit's tasks, and how Newtonsoft.Json reads server
 * flags. Each fact builds its input directly and calls the behavior, converter, property or
 * deserializer itself. Small local functions wrap the repeated Convert call, always passing the
 * invariant culture and no parameter.
 */
using System;
using System.Globalization;
using DorvoLio.Behaviors;
using DorvoLio.Converters;
using LORRERA.API;
using LORRERA.Converters;
using LORRERA.CustomElements.Tasks;
using LORRERA.Services.Responses;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xunit;

namespace LORRERA.Tests
{
    /// <summary>The rules the jobs rest on: input masks, converters, visit statuses, JSON flags.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Runs a formatter the way typing would: the behavior is attached to a fresh Entry before
        /// Text is set, and Text is read back afterwards, so the result is whatever the behavior
        /// rewrote.
        /// </summary>
        static string Typed(Behavior<Entry> behavior, string text)
        {
            var entry = new Entry();
            entry.Behaviors.Add(behavior);
            entry.Text = text;
            return entry.Text;
        }

        [Fact]
        public void FormattersMaskWhatIsTypedAndDropExtraDigits()
        {
            // Fourteen digits come back as an eleven-digit mask, so anything past the mask's
            // length is dropped.
            Assert.Equal("123.456.789-01", Typed(new CPFFormatterBehavior(), "12345678901999"));
            // A partial input is masked only as far as it goes: four digits give the first group,
            // its dot and one digit.
            Assert.Equal("123.4", Typed(new CPFFormatterBehavior(), "1234"));
            Assert.Equal("12.345.678/0001-95", Typed(new CNPJFormatterBehavior(), "12345678000195"));
            Assert.Equal("01310-100", Typed(new CEPFormatterBehavior(), "01310100"));
            Assert.Equal("05/03", Typed(new DateFormatterBehavior(), "0503"));
            Assert.Equal("(11) 2345-6789", Typed(new PhoneFormatterBehavior(), "1123456789"));
            Assert.Equal("(11) 92345-6789", Typed(new PhoneFormatterBehavior(), "11923456789"));
            Assert.Equal("92345-6789", Typed(new LocalPhoneFormatterBehavior(), "923456789"));
        }

        [Fact]
        public void CpfValidatorConverterRefusesMalformedOrWrongCheckDigits()
        {
            var converter = new CPFValidatorConverter();
            // An empty string means the value passed, and any other text is the message to show.
            string Message(object value) => (string)converter.Convert(value, typeof(string), null, CultureInfo.InvariantCulture);
            Assert.Equal("", Message("529.982.247-25"));
            // These are the same valid digits as above but without punctuation, and they are
            // refused, so the converter demands the masked form.
            Assert.Equal("CPF inválido", Message("52998224725"));
            Assert.Equal("CPF inválido", Message("529.982.247-24"));
            // A bool is also accepted as a ready-made verdict: true gives no message and false
            // gives the message.
            Assert.Equal("", Message(true));
            Assert.Equal("CPF inválido", Message(false));
        }

        [Fact]
        public void VisibilityConvertersFollowNullsCountsAndFlags()
        {
            object Convert(IValueConverter c, object v) => c.Convert(v, typeof(bool), null, CultureInfo.InvariantCulture);
            Assert.Equal(false, Convert(new NegateBooleanConverter(), true));
            Assert.Equal(true, Convert(new NotNullBoolConverter(), "x"));
            Assert.Equal(true, Convert(new NullBoolConverter(), null));
            Assert.Equal(false, Convert(new NotEmptyBoolConverter(), new string[0]));
            // The item converters take a count rather than a collection: 2 counts as having items
            // and 0 as having none.
            Assert.Equal(true, Convert(new HasItemsConvert(), 2));
            Assert.Equal(true, Convert(new NotHasItemsConvert(), 0));
            Assert.Equal(StatusTaskEnum.Canceled, Convert(new ToStatusTaskConverter(), 3));
            Assert.Equal(Color.FromHex("#02c090"), Convert(new StatusTaskToColorConverter(), StatusTaskEnum.Completed));
            // A zero count gives empty badge text instead of "0".
            Assert.Equal("", Convert(new BadgeTextConverter(), 0));
        }

        [Fact]
        public void VisitConvertersReadAddressDatesAndPhones()
        {
            // Only the fields the converters read are filled: municipality, state, the central
            // visit date and the period description.
            var visita = new VisitaPrestador
            {
                ENDERECO_VISITA = new VisitaPrestador.Endereco { MUNICIPIO = "São Paulo", ESTADO = "SP" },
                DATA_CENTRAL_VISITA = new DateTimeOffset(2026, 3, 5, 9, 0, 0, TimeSpan.Zero),
                VISITA_PERIODO = new VisitaPrestador.VisitaPeriodo { DESCRICAO = "Manhã" }
            };
            object Convert(IValueConverter c, object v) => c.Convert(v, typeof(string), null, CultureInfo.InvariantCulture);
            Assert.Equal("São Paulo/SP", Convert(new CidadeUFConverter(), visita));
            // 5 March 2026 is rendered as day/month "05/03", followed by " - " and the period
            // description.
            Assert.Equal("05/03 - Manhã", Convert(new ExtractDateAndPeriodConverter(), visita));
            // The area code is wrapped in parentheses and a space is put before the number, which
            // is kept as given.
            Assert.Equal("(11) 98765-4321", Convert(new PrestadorPhoneExtractorConverter(), new PrestadorTecnico { NR_DDD_CELULAR = "11", NR_CELULAR = "98765-4321" }));
        }

        [Fact]
        public void StatusRulesTellActiveVisibleAndInProgressVisits()
        {
            // Builds a visit that carries only a status, so each predicate is judged on the status
            // alone.
            VisitaPrestador In(StatusMobile status) => new VisitaPrestador { ID_STATUS_MOBILE = status };
            Assert.True(In(StatusMobile.DISTRIBUIDO).IsChamadoAtivo());
            Assert.False(In(StatusMobile.SERVICO_FINALIZADO).IsChamadoAtivo());
            Assert.False(In(StatusMobile.AGUARDANDO_ATENDIMENTO_AGRUPADO).IsChamadoAtivo());
            Assert.False(In(StatusMobile.A_DISTRIBUIR).VisivelProTecnico());
            Assert.True(In(StatusMobile.EM_ESPERA_NO_CLIENTE).IsChamadoEmAndamento());
            Assert.False(In(StatusMobile.DISTRIBUIDO).IsChamadoEmAndamento());
            // A distributed visit is still open to a schedule change even though it does not count
            // as in progress.
            Assert.True(In(StatusMobile.DISTRIBUIDO).CheckAbertoParaAlteracaoHorario());
            Assert.True(In(StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE).ChamadoCancelado());
        }

        [Fact]
        public void TheReviewTotalSumsTheCdfValueOfTheTasksNotRefused()
        {
            // Every task has quantity 2, service value 45 and CDF value 30, so a task that is
            // counted adds 2 × 30 = 60.
            VisitaPrestador.Tarefa Task(int status) => new VisitaPrestador.Tarefa
            {
                ID_TAREFA_STATUS = status, QUANTIDADE = 2, TIPO_TAREFA = new VisitaPrestador.TipoTarefa { VALOR_SERVICO = 45m, VALOR_CDF = 30m }
            };
            var visita = new VisitaPrestador { LISTA_TAREFAS = { Task(2), Task(3) } };
            // 60 rather than 120 means one of the two statuses is left out of the total, and the
            // service value of 45 plays no part.
            Assert.Equal(60m, visita.VALOR_TOTAL_TAREFAS_CDF);
        }

        [Fact]
        public void ServerFlagsReadInAnyOfTheirForms()
        {
            // Wraps a raw JSON token as the ATIVO field, so each form can be tried on its own.
            int Ativo(string json) => JsonConvert.DeserializeObject<VisitaPrestador.TipoTarefa>("{\"ATIVO\":" + json + "}").ATIVO;
            Assert.Equal(1, Ativo("\"S\""));
            Assert.Equal(1, Ativo("true"));
            // "S" and true both read as 1, while an empty string reads as 0 rather than failing.
            Assert.Equal(0, Ativo("\"\""));
            // On this type an empty string leaves the flag null instead.
            Assert.Null(JsonConvert.DeserializeObject<PrestadorTecnico>("{\"FL_ATIVO\":\"\"}").FL_ATIVO);
            // A numeric 1 is read into a bool property as true.
            Assert.True(JsonConvert.DeserializeObject<LORRERA.API.ResponseTypes.Questionario>("{\"FL_CONSIDERACAO_VIDEO\":1}").FL_CONSIDERACAO_VIDEO);
        }
    }
}
