/*
 * Drives the admin's distribution screens end to end through the app's text-rendered screen, then
 * checks both that screen and the fields the backend stored for each visit. Each test logs in
 * fresh through LogInAna, reaches a day on the Distribute tab with OpenDistribute, and acts by
 * tapping or typing on elements located by their text. Tap and Type get an element number from
 * Number, which re-reads the screen on every call, so each must follow a WaitFor that has already
 * seen its target. The collection attribute makes these tests share the app host and run one at a
 * time against the same backend.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Android.Terminal;
using LORRERA.API;
using LORRERA.Pages;
using Xamarin.Forms;
using Xunit;

namespace LORRERA.Tests
{
    /// <summary>Distribution, the admin Ana's, driven on the screen as she would.</summary>
    [Collection(AppHost.Collection)]
    public class DistributionTests
    {
        [Fact]
        public void TheDaysVisitsShowInTheirCells_GroupedByPeriod_AndTheTabBadgesCountThem()
        {
            // Day 0 is today, so no day arrow is tapped before waiting for the visit.
            OpenDistribute(0, "CHAMADO: 20002");

            Assert.Contains("| COMERCIAL", Host.Screen());
            Assert.Contains("| TARDE", Host.Screen());
            // The regex checks that the emergency row carries both the accept and refuse actions
            // on one rendered line.
            Assert.Matches("row: CHAMADO EMERGENCIAL .*CHAMADO: 20002 .*Aceitar \\| Recusar", Host.Screen());
            // The negotiation row's own line is isolated so that the missing accept action is
            // checked for that row only, not for the whole screen.
            var negociacao = Host.Screen().Split('\n').First(l => l.Contains("CHAMADO: 20003"));
            Assert.Contains("row: EM NEGOCIAÇÃO", negociacao);
            Assert.DoesNotContain("Aceitar", negociacao);
            var data = Host.Invoke(() => ((App)Application.Current).Data);
            // The badge is filled asynchronously, so it is polled for up to ten seconds; on
            // failure its last value is the message.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(10), () => data.EmergencialBadge?.Trim() == "1"), data.EmergencialBadge);

            // From today to four days on, no further.
            for (int i = 0; i < 5; i++) Tap("tap: (Label)", after: DateTime.Today.AddDays(Math.Min(i, 4)).ToString("dd/MM"));
            // The taps are anchored after today, today+1, …, today+4, and Math.Min makes the fifth
            // reuse today+4, so the check is that the fourth day on is still the one shown after
            // trying to go further.
            Assert.Contains(DateTime.Today.AddDays(4).ToString("dd/MM"), Host.Screen());
        }

        [Fact]
        public void AVisitGoesToTheChosenTechnician_NotWithoutOne_AndTheAlertStaysHiddenOnceAsked()
        {
            // Day 1 taps the arrow after today's label once.
            OpenDistribute(1, "CHAMADO: 20010");
            Tap("button Aceitar", after: "CHAMADO: 20010");
            // The first accept raises the alert; its checkbox is ticked before confirming, and the
            // second accept must then open the modal without it.
            WaitFor("popup [DistributeAlertPopup]");
            Host.Command("toggle " + Number("checkbox"));
            Tap("Entendi!");
            Host.Command("back");
            Tap("button Aceitar", after: "CHAMADO: 20010");
            WaitFor("modal [SimpleAcceptAndDistributePage]");

            // With no technician chosen, accepting leaves the modal open and the backend status
            // still at 6.
            Tap("button ACEITAR");
            Assert.Contains("modal [SimpleAcceptAndDistributePage]", Host.Screen());
            Assert.Equal(6, (int)AppHost.Backend.Visit("5010")["ID_STATUS_MOBILE"]);

            Tap("SELECIONAR TÉCNICO");
            Tap("Carla Mendes");
            Tap("button ACEITAR");
            // Success is the modal closing back to the Distribute page with the visit gone; up to
            // 20 seconds is allowed for the backend round trip.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(20), () => Host.Screen().Contains("[DistributePage]") && !Host.Screen().Contains("20010")), Host.Screen());
            // The backend must hold the technician that was picked.
            Assert.Equal("103", (string)AppHost.Backend.Visit("5010")["ID_PRESTADOR_TECNICO"]);

            // The same visit must then be found under that technician's day on the TÉCNICOS tab.
            Tap("TÉCNICOS");
            WaitFor("Carla Mendes");
            Tap("tap: (Label)", after: DateTime.Today.ToString("dd/MM"));
            Tap("Carla Mendes");
            WaitFor("CHAMADO: 20010");
        }

        [Fact]
        public void TheNegotiationListsTheExtras_EstimatesTheToll_AndAcceptsWithConditions()
        {
            // Day 2, with km 35 and toll 12,50 typed with a comma decimal.
            var negociacao = Negotiate(2, "20014", "35", "12,50");
            Assert.Equal(new[] { "Estacionamento", "Ajudante", "Escada extensível" },
                Host.Invoke(() => negociacao.NegociaveisAvailable.Select(x => x.DS_TIPO_VALOR).ToArray()));
            // After sending 35 and 12,50 the screen shows KM 25 and toll 7,00; these shown values
            // are what the test pins, and the backend later holds 25 as well.
            Assert.Contains("KM: 25", Host.Screen());
            Assert.Contains("Pedágio: 7,00", Host.Screen());

            Tap("button ACEITAR");
            // After accepting, the visit stays on the Distribute list as a negotiation row.
            WaitFor("row: EM NEGOCIAÇÃO | CHAMADO: 20014");
            var visita = AppHost.Backend.Visit("5014");
            // Status 7, the km shown on screen, and the technician chosen inside Negotiate.
            Assert.Equal(7, (int)visita["ID_STATUS_MOBILE"]);
            Assert.Equal(25, (double)visita["QT_KM"]);
            Assert.Equal("104", (string)visita["ID_PRESTADOR_TECNICO"]);
        }

        [Fact]
        public void RefusingTheConditionsRejectsTheVisit()
        {
            // An empty toll makes Negotiate skip the toll entry.
            Negotiate(3, "20017", "20", "");
            Tap("button RECUSAR");
            Assert.True(Host.Pump(TimeSpan.FromSeconds(20), () => Host.Screen().Contains("[DistributePage]") && !Host.Screen().Contains("20017")), Host.Screen());
            Assert.Equal(9, (int)AppHost.Backend.Visit("5017")["ID_STATUS_MOBILE"]);
        }

        [Fact]
        public void ARejectionBlocksNewVisitsUntilTheDateChosen_AndTheMenuUnblocks()
        {
            // The rejection marks provider 10 as absent on the shared backend; the finally unmarks
            // it even when an assertion fails, so later tests are not blocked.
            try
            {
                OpenDistribute(4, "CHAMADO: 20019");
                Tap("button Recusar", after: "CHAMADO: 20019");
                WaitFor("modal [SimpleRejectPage]");
                Type("entry", "Sem técnico na região");
                Host.Command("toggle " + Number("checkbox"));
                // The block date is two days ahead, in the dd/MM/yyyy form that both the picker
                // command and the settings picker text use.
                var ate = DateTime.Today.AddDays(2).ToString("dd/MM/yyyy");
                Host.Command($"pick {Number("picker")} {ate}");
                Tap("button RECUSAR");
                Assert.True(Host.Pump(TimeSpan.FromSeconds(20), () => Host.Screen().Contains("[DistributePage]") && !Host.Screen().Contains("20019")), Host.Screen());
                Assert.Equal(9, (int)AppHost.Backend.Visit("5019")["ID_STATUS_MOBILE"]);

                // The chosen date and the ticked checkbox must reappear in settings, opened
                // through the menu.
                Tap("(ButtonMenu)");
                Tap("CONFIGURAÇÕES");
                WaitFor($"picker \"Selecione o tempo\": {ate}");
                Assert.Contains("checkbox [x]", Host.Screen());
                // The user object is read on the UI thread so its flag can be polled after the
                // checkbox is unticked.
                var user = Host.Invoke(() => ((App)Application.Current).Data.CurrentUser);
                Host.Command("toggle " + Number("checkbox"));
                // Unticking should clear the absent flag within ten seconds.
                Assert.True(Host.Pump(TimeSpan.FromSeconds(10), () => !user.PrestadorAusente), Host.Screen());
            }
            finally { AppHost.Backend.Handle("DESMARCAR_PRESTADOR_AUSENTE", new JsonObject { ["TECNICO"] = new JsonObject { ["ID_PRESTADOR"] = "10" } }, AppHost.Api); }
        }

        [Fact]
        public void PeopleListsTheActiveTechniciansWithTheirLoadOfTheDay()
        {
            LogInAna();
            Tap("TÉCNICOS");
            // Rows render as name then the day's visit count; this technician is expected with 2.
            WaitFor("row: Ana Paula Ribeiro | 2");
            Assert.Contains("row: Diego Alves |", Host.Screen());
            // This name must be filtered out of the list.
            Assert.DoesNotContain("Eva Nogueira", Host.Screen());
        }

        [Fact]
        public async Task OneTechniciansVisits_CallHim_AndRedistributeOneToAnother()
        {
            LogInAna();
            // Diego's visit in the seed is another job's: this one is given to him here first.
            await AppHost.Service.AlteraDadosVisita("5011", "104", StatusMobile.DISTRIBUIDO);
            Tap("TÉCNICOS");
            WaitFor("Diego Alves");
            Tap("tap: (Label)", after: DateTime.Today.ToString("dd/MM"));
            Tap("Diego Alves");
            WaitFor("CHAMADO: 20011");

            // The launcher writes the opened URI to standard output, so output is captured around
            // the tap and restored in finally even if the tap throws.
            var console = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            try { Tap("LIGAR"); }
            finally { Console.SetOut(console); }
            Assert.Contains("[launcher] open tel://11991110004", printed.ToString());

            Tap("button REDISTRIBUIR", after: "CHAMADO: 20011");
            WaitFor("modal [SimpleAcceptAndReDistributePage]");
            // The current technician is tapped first and the other one second; the backend must
            // end with the second.
            Tap("Diego Alves");
            Tap("Carla Mendes");
            Tap("button REDISTRIBUIR");
            // Redistributing returns to the person's details page without the visit.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(20), () => Host.Screen().Contains("[PersonDetailsPage]") && !Host.Screen().Contains("20011")), Host.Screen());
            Assert.Equal("103", (string)AppHost.Backend.Visit("5011")["ID_PRESTADOR_TECNICO"]);
        }

        /// <summary>Accepts the visit of the day <paramref name="day"/> days on for Diego "with conditions" and sends km and toll.</summary>
        static NegociacaoPageModel Negotiate(int day, string chamado, string km, string pedagio)
        {
            OpenDistribute(day, "CHAMADO: " + chamado);
            Tap("button Aceitar", after: "CHAMADO: " + chamado);
            WaitFor("modal [SimpleAcceptAndDistributePage]");
            // A technician must be selected before the km/toll adjustment.
            Tap("SELECIONAR TÉCNICO");
            Tap("Diego Alves");
            Tap("AJUSTAR KM/PEDÁGIO");
            WaitFor("modal [NegociacaoPage]");
            // The modal has two entries, each found below its own label.
            Type("entry", km, after: "Negociar km");
            if (pedagio != "") Type("entry", pedagio, after: "Negociar pedágio");
            Tap("button ENVIAR");
            // "KM: " appears once the send returns, and only then is the page model read.
            WaitFor("KM: ");
            // The negotiation page is the top of the modal stack; its view model is read on the UI
            // thread.
            return Host.Invoke(() => ((NegociacaoPage)Application.Current.MainPage.Navigation.ModalStack.Last()).ViewModel);
        }

        static void LogInAna()
        {
            AppHost.StartFresh();
            // Up to 30 seconds for the fresh app to settle on the CPF page as its root.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => AppHost.Root is CheckCPFPage), Host.Screen());
            Type("Entre seu CPF", "52998224725");
            Tap("ENTRAR");
            WaitFor("[LoginPage]");
            Type("EntryPassword", "admin123");
            Tap("ENTRAR");
            // The greeting confirms that the login went through.
            WaitFor("Olá, Ana!");
        }

        /// <summary>The Distribute tab at the day <paramref name="day"/> days on, once <paramref name="shown"/> is on it.</summary>
        static void OpenDistribute(int day, string shown)
        {
            // Logging in on each call makes every test start from a fresh app.
            LogInAna();
            Tap("DISTRIBUIR");
            // Step i taps the first tappable label after day i's date; for example, day 2 taps
            // after today's date and then after tomorrow's.
            for (int i = 0; i < day; i++) Tap("tap: (Label)", after: DateTime.Today.AddDays(i).ToString("dd/MM"));
            WaitFor(shown);
        }

        /// <summary>
        /// Polls for up to 30 seconds and prints the whole screen on failure.
        /// </summary>
        static void WaitFor(string text) =>
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => Host.Screen().Contains(text)), $"no \"{text}\" on:\n{Host.Screen()}");

        static void Tap(string text, string after = null) => Host.Command("tap " + Number(text, after));

        static void Type(string field, string value, string after = null) => Host.Command($"type {Number(field, after)} {value}");

        /// <summary>The number of the first element on screen whose line holds <paramref name="text"/>, below the first line holding <paramref name="after"/>.</summary>
        static string Number(string text, string after = null)
        {
            // Lines are trimmed so that indented element lines also start with "[".
            var lines = Host.Screen().Split('\n').Select(l => l.Trim()).ToArray();
            // A missing anchor gives -1, which Math.Max below clamps to 0, so the search falls
            // back to the whole screen; the anchor's own line is included in the search.
            var from = after == null ? 0 : Array.FindIndex(lines, l => l.Contains(after));
            var line = lines.Skip(Math.Max(from, 0)).FirstOrDefault(l => l.StartsWith("[") && l.Contains(text))
                ?? throw new Xunit.Sdk.XunitException($"no \"{text}\" on:\n{string.Join("\n", lines)}");
            // For a line such as "[12] button ACEITAR" this returns "12".
            return line.Substring(1, line.IndexOf(']') - 1);
        }
    }
}
