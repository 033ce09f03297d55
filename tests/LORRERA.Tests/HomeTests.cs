/*
 * Drives Home, the day's visits list, start-time ordering, reprogramming, routing and the map
 * through the text-rendered screen. It compares what is shown with what the service returns for
 * the same day and, after saves, with what the server stored. Each test logs in fresh. SetStart
 * and Visits call the service directly to arrange and read one technician's visits, while Tap,
 * Type and Number resolve element numbers from the current screen text. Shown reads a tab's page
 * on the UI thread, and Answer dismisses the alerts carrying an expected message. The collection
 * attribute makes the tests share one host and run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Android.Terminal;
using LORRERA.API;
using LORRERA.Services;
using LORRERA.Services.Responses;
using Xamarin.Forms;
using Xunit;

namespace LORRERA.Tests
{
    /// <summary>Home, the day's visits, route and map, driven on the screen as a user would.</summary>
    [Collection(AppHost.Collection)]
    public class HomeTests
    {
        /// <summary>
        /// Month abbreviations on the day circles are compared in this culture, upper-cased.
        /// </summary>
        static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        [Fact]
        public async Task HomeCountsTheDays_AndOpensTheVisitInProgressAndDistributeAtTheDayTapped()
        {
            LogIn("52998224725", "admin123", "Olá, Ana!");
            WaitFor("a distribuir");
            var total = 0;
            for (int i = 0; i < 5; i++)
            {
                var day = DateTime.Today.AddDays(i);
                // Counts the day's to-distribute visits for provider 10 with no technician filter,
                // the number each day circle must show as "tap: dd MMM | n".
                var n = (await AppHost.Service.ChamadosDisponiveis("10", null, day)).Count(v => v.ID_STATUS_MOBILE == StatusMobile.A_DISTRIBUIR);
                Assert.Contains($"tap: {day:dd} {day.ToString("MMM", PtBr).ToUpperInvariant()} | {n}\n", Host.Screen());
                total += n;
            }
            // Plural wording: 0 gives "Nenhum chamado a distribuir", 1 gives the singular, and 3
            // gives "3 chamados a distribuir".
            Assert.Contains(total == 0 ? "Nenhum chamado a distribuir" : total == 1 ? "1 chamado a distribuir" : $"{total} chamados a distribuir", Host.Screen());

            // Technician 101's visits today feed the active count, the next-visit label and the
            // in-progress visit.
            var mine = await AppHost.Service.ChamadosDisponiveis("10", "101", DateTime.Today);
            Assert.Contains($"tap: {mine.Count(v => v.IsChamadoAtivo())}\nchamados ativos", Host.Screen());
            // The next visit is the distributed one with the earliest parsed start, so "08:30"
            // comes before "14:00"; First throws if there is none.
            var next = mine.Where(v => v.ID_STATUS_MOBILE == StatusMobile.DISTRIBUIDO && !string.IsNullOrEmpty(v.HORA_INICIO)).OrderBy(v => TimeSpan.Parse(v.HORA_INICIO)).First();
            Assert.Equal($"Próximo chamado {next.ID_CHAMADO}", Host.Invoke(() => Shown<StartPage>().ViewModel.ProximoChamadoLabel));

            Tap("ATENDIMENTO EM ANDAMENTO");
            WaitFor("[UpdateStatusPage]");
            // The in-progress button must open the status page of the service's in-progress visit.
            Assert.Contains(mine.First(v => v.IsChamadoEmAndamento()).ID_CHAMADO, Host.Screen());
            Host.Command("back");
            WaitFor("[StartPage]");

            // The third day's circle. Tapped through its gesture, as the screen would, but without
            // drawing the Distribute page afterwards.
            Host.Invoke(() =>
            {
                // Today is day 1, so the third circle must open the date two days on, which the
                // poll below checks.
                var day3 = Shown<StartPage>().Descendants().OfType<View>().First(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any(t => (string)t.CommandParameter == "3"));
                foreach (var t in day3.GestureRecognizers.OfType<TapGestureRecognizer>()) t.SendTapped(day3);
            });
            var data = ((App)Application.Current).Data;
            // The tab switch and the page date are polled together, for up to ten seconds.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(10), () => data.CurrentTab == AvailableTab.Distribuir
                && ((DistributePageModel)Shown<DistributePage>().BindingContext).Date == DateTime.Today.AddDays(2)));
        }

        [Fact]
        public async Task TheDaysVisitsInOrder_AndSavingANewStartSendsTheNewOrder()
        {
            LogIn("11144477735", "tec123", "Olá, Bruno!");
            // Visit 5013 is moved to 23:45 tomorrow, so a new start for another visit can be
            // ordered around it.
            await SetStart("5013", "23:45", Tomorrow);
            OpenIssuesFromTheActiveCount();
            Host.Command("wait 2");   // the list's own refresh of the visits
            var fetches = 0;
            // Skip(1) drops the first value delivered after subscribing, so only later fetches in
            // the three seconds are counted; leaving the using block stops the counting.
            using (JSONServices.Current.Visitas.Skip(1).Subscribe(_ => fetches++)) Host.Command("wait 3");
            Assert.Equal(0, fetches);   // and no more: Home's refresh does not keep running itself
            // The expected list is the visible visits in their stored visit order.
            var shown = (await Visits(DateTime.Today)).Where(v => v.VisivelProTecnico()).OrderBy(v => v.NR_ORDEM_VISITA).Select(v => v.ID_CHAMADO);
            Assert.Equal(shown, Chamados());

            NextDay("20022");
            // The picker is the first element below the line that reads exactly "20022".
            Host.Command($"pick {Number("picker", "20022")} 23:15:00");
            Tap("Ordenação");
            Answer("Horário confirmado");

            // 23:15 sorts before 5013's 23:45, so 5022 must now come first in the stored order.
            var saved = await Visits(Tomorrow);
            Assert.Equal(new[] { "5022", "5013" }, saved.Where(v => v.VisivelProTecnico()).OrderBy(v => v.NR_ORDEM_VISITA).Select(v => v.ID_VISITA_TAKI));
            Assert.Equal("23:15", saved.Single(v => v.ID_VISITA_TAKI == "5022").HORA_INICIO);
            // The screen reorders to match within ten seconds.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(10), () => Chamados().SequenceEqual(new[] { "20022", "20013" })), Host.Screen());
        }

        [Fact]
        public async Task StartsLessThan15MinutesApartAreRefused()
        {
            LogIn("11144477735", "tec123", "Olá, Bruno!");
            await SetStart("5013", "23:45", Tomorrow);
            var before = (await Visits(Tomorrow)).Single(v => v.ID_VISITA_TAKI == "5022").HORA_INICIO;
            OpenIssuesFromTheActiveCount();
            NextDay("20022");

            // 23:45 equals 5013's start, zero minutes apart, so the save is refused and the stored
            // start stays as it was.
            Host.Command($"pick {Number("picker", "20022")} 23:45:00");
            Tap("Ordenação");
            Answer("Horários não estão respeitando intervalo de 15 minutos.");

            Assert.Equal(before, (await Visits(Tomorrow)).Single(v => v.ID_VISITA_TAKI == "5022").HORA_INICIO);
        }

        [Fact]
        public async Task ReprogramShiftsTheDistributedStartsByTheMinutesChosen()
        {
            LogIn("11144477735", "tec123", "Olá, Bruno!");
            await SetStart("5004", "14:00");
            // Fixed starts of 14:00 and 18:00 make the shift easy to read in the result.
            await SetStart("5005", "18:00");
            OpenIssuesFromTheActiveCount();

            Tap("Reprogramar Chamados");
            // Taps the element below the "0h00min" line and then the one below the "0h15min" line.
            Tap("tap:", "0h00min");
            Tap("tap:", "0h15min");
            Tap("SALVAR");
            Answer("Horário confirmado");

            var visits = (await Visits(DateTime.Today)).ToDictionary(v => v.ID_VISITA_TAKI, v => v.HORA_INICIO);
            // Every distributed start is expected 30 minutes later, including visit 5008, which
            // was not arranged here.
            Assert.Equal(("14:30", "18:30", "08:30"), (visits["5004"], visits["5005"], visits["5008"]));
        }

        [Fact]
        public void AVisitOpensItsStatusPage_WhereTheAddressIsCopiedNavigatedToAndTheCentralCalled()
        {
            LogIn("11144477735", "tec123", "Olá, Bruno!");
            OpenIssuesFromTheActiveCount();
            Tap("MAIS DETALHES", "20008");
            WaitFor("[UpdateStatusPage]");

            var console = Console.Out;
            var printed = new StringWriter();
            // The placemark is set only around these taps and cleared in finally, so no later test
            // inherits it.
            Environment.SetEnvironmentVariable("LORRERA_PLACEMARK", "Thoroughfare=Rua Tuiuti;SubLocality=Tatuapé;SubAdminArea=São Paulo;PostalCode=03307000;CountryName=Brasil");
            Console.SetOut(printed);
            // Output is captured because the map and the launcher report what they opened on
            // standard output.
            try
            {
                Tap("COPIAR END.");
                Tap("VER MAPA");
                Tap("CONTATE A BASE");
            }
            finally
            {
                Console.SetOut(console);
                Environment.SetEnvironmentVariable("LORRERA_PLACEMARK", null);
            }
            Assert.Equal("Rua Tuiuti, 2100 - Tatuapé - São Paulo - Brasil - 03307000", Xamarin.Essentials.Clipboard.GetTextAsync().Result);
            Assert.Contains("[map] open Rua Tuiuti, 2100", printed.ToString());
            Assert.Contains("[launcher] open tel://08000000000", printed.ToString());
        }

        [Fact]
        public async Task TheRouteFromAnAddressIsPolledUntilReady()
        {
            LogIn("13013013028", "tec123", "Olá, Otávio!");   // Bruno's days hold the start-time tests' schedules
            Tap("CHAMADOS");
            NextDay("20023");
            Tap("roteirizar");
            WaitFor("[RoutingModal]");
            Type("Endereço", "Rua Augusta 2690");
            Tap("Buscar");
            // The search must place a start pin for the typed address.
            WaitFor("pin: Ponto de partida - Rua Augusta, 2690 - Jardins - São Paulo/SP");

            Tap("Roteirizar");
            WaitFor("Estamos roteirizando seus chamados");
            // Routing is polled for up to 40 seconds, until the waiting message is gone and the
            // visit is listed again.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(40), () => !Host.Screen().Contains("Estamos roteirizando") && Host.Screen().Contains("20023")), Host.Screen());
            // After routing, the server holds a start time for the visit.
            Assert.NotNull((await AppHost.Service.ChamadosDisponiveis("10", "1301", Tomorrow)).Single(v => v.ID_VISITA_TAKI == "5023").HORA_INICIO);
        }

        [Fact]
        public async Task TheDaysActiveVisitsArePinsOnTheMap_AndAPinOpensItsVisit()
        {
            LogIn("11144477735", "tec123", "Olá, Bruno!");
            OpenMap();
            var active = (await Visits(DateTime.Today)).Where(v => v.IsChamadoAtivo()).ToList();
            // One pin per active visit today, and each pin is labelled with its customer name.
            Assert.Contains($"map: {active.Count} pin(s)", Host.Screen());
            foreach (var v in active) Assert.Contains($"pin: {v.CHAMADO.NOME} - ", Host.Screen());

            // "pin" with an element number taps that pin.
            Host.Command("pin " + Number("pin: " + active[0].CHAMADO.NOME));
            WaitFor("[ReviewVisita]");
            WaitFor($"Chamado {active[0].ID_CHAMADO}");
        }

        [Fact]
        public async Task TheReadOnlyVisitShowsItsChecklist_AndStartGoesBack()
        {
            LogIn("11144477735", "tec123", "Olá, Bruno!");
            OpenMap();
            var visita = (await Visits(DateTime.Today)).First(v => v.ID_VISITA_TAKI == "5004");
            Host.Command("pin " + Number("pin: " + visita.CHAMADO.NOME));
            WaitFor("[ReviewVisita]");

            // Every checklist question the service returns for the visit must appear on the
            // read-only page.
            foreach (var q in (await AppHost.Service.ChecklistAgendamento(visita)).Items)
                WaitFor(q.Pergunta);
            Assert.Contains(visita.CONTROLE_CRM, Host.Screen());
            Tap("INICIAR ATENDIMENTO");
            WaitFor("[MapReview]");
        }

        // ---- helpers ----

        static void LogIn(string cpf, string password, string greeting)
        {
            AppHost.StartFresh();
            // Waits up to 30 seconds for the fresh app's root to be the CPF page.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => AppHost.Root is CheckCPFPage), Host.Screen());
            Type("Entre seu CPF", cpf);
            Tap("ENTRAR");
            WaitFor("[LoginPage]");
            Type("EntryPassword", password);
            Tap("ENTRAR");
            WaitFor(greeting);
        }

        /// <summary>Taps the active-visit count on Home and waits for the day's list.</summary>
        static void OpenIssuesFromTheActiveCount()
        {
            var lines = Host.Screen().Split('\n');
            // The active count is the element on the line just above "chamados ativos"; if that
            // text is missing, the index is -2 and the lookup throws.
            var count = lines[Array.FindIndex(lines, l => l.Trim() == "chamados ativos") - 1];
            // The number is taken from the untrimmed line, so the count line must start with "[".
            Host.Command("tap " + count.Substring(1, count.IndexOf(']') - 1));
            WaitFor("[IssuesPage]");
            WaitFor("20005");
        }

        static void OpenMap()
        {
            Tap("CHAMADOS");
            WaitFor("20005");
            Tap("VER MAPA");
            WaitFor("[MapReview]");
            WaitFor(" pin(s)");
        }

        /// <summary>A day wholly ahead: its list offers every start slot of its periods, whatever the hour.</summary>
        static DateTime Tomorrow => DateTime.Today.AddDays(1);

        /// <summary>The visits list's next-day arrow, then a visit of that day.</summary>
        static void NextDay(string chamado)
        {
            // The first "tap: (Label)" line, trimmed, is the anchor, and Number searches below it,
            // so the tap lands on the second such element.
            Tap("tap: (Label)", Host.Screen().Split('\n').First(l => l.Contains("tap: (Label)")).Trim());
            WaitFor(chamado);
        }

        /// <summary>Sets a visit's start time on the server, as a moved visit's order update does.</summary>
        static async Task SetStart(string id, string hora, DateTime? day = null)
        {
            // Single throws if the id is missing from that day or appears twice.
            var visita = (await Visits(day ?? DateTime.Today)).Single(v => v.ID_VISITA_TAKI == id);
            visita.HORA_INICIO = hora;
            // Only this visit is sent in the order update.
            await AppHost.Service.UpdateOrder(new[] { visita });
        }

        /// <summary>Bruno's visits of a day, as the server has them.</summary>
        static async Task<IList<VisitaPrestador>> Visits(DateTime date) => await AppHost.Service.ChamadosDisponiveis("10", "102", date);

        /// <summary>The visit numbers on screen, top to bottom.</summary>
        static IEnumerable<string> Chamados() =>
            Host.Screen().Split('\n').Select(l => l.Trim()).Where(l => l.Length == 5 && l.StartsWith("200") && l.All(char.IsDigit)).ToList();

        /// <summary>Answers the alert(s) showing <paramref name="message"/> (the save button runs its command once for the click and once for its touch effect).</summary>
        static void Answer(string message)
        {
            WaitFor(message);
            // Each click of the save button can leave its own alert, so alerts are answered until
            // none remain, and each must carry the message.
            while (Host.Screen().Contains("--- alert"))
            {
                Assert.Contains(message, Host.Screen());
                Host.Command("OK");
            }
        }

        /// <summary>
        /// Pages wrapped in a NavigationPage are unwrapped to their root; Single throws unless
        /// exactly one tab holds a page of this type.
        /// </summary>
        static T Shown<T>() where T : Page => Host.Invoke(() =>
            ((App)Application.Current).Data.TabController.Children.Select(p => p is NavigationPage n ? n.RootPage : p).OfType<T>().Single());

        /// <summary>
        /// Polls for up to 30 seconds and prints the whole screen on failure.
        /// </summary>
        static void WaitFor(string text) =>
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => Host.Screen().Contains(text)), $"no \"{text}\" on:\n{Host.Screen()}");

        static void Tap(string text, string after = null) => Host.Command("tap " + Number(text, after));

        /// <summary>
        /// Type takes no anchor, so the first matching field on screen is used.
        /// </summary>
        static void Type(string field, string value) => Host.Command($"type {Number(field)} {value}");

        /// <summary>The number of the first element on screen whose line holds <paramref name="text"/> (below the line <paramref name="after"/>).</summary>
        static string Number(string text, string after = null)
        {
            var lines = Host.Screen().Split('\n');
            // The anchor must match a whole trimmed line, and the search starts below it; a
            // missing anchor gives -1 + 1 = 0, which searches the whole screen.
            var from = after == null ? 0 : Array.FindIndex(lines, l => l.Trim() == after) + 1;
            var line = lines.Skip(Math.Max(from, 0)).FirstOrDefault(l => l.TrimStart().StartsWith("[") && l.Contains(text))
                ?? throw new Xunit.Sdk.XunitException($"no \"{text}\" on:\n{string.Join("\n", lines)}");
            // Lines keep their indentation until now, so the leading spaces are dropped before the
            // number is cut out from between "[" and "]".
            line = line.TrimStart();
            return line.Substring(1, line.IndexOf(']') - 1);
        }
    }
}
