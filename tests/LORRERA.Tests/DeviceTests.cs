/*
 * Drives location tracking, the client's scheduling photos, notifications, the single-ticket trip,
 * the contact popup and the badge through the screen. Each test checks both what is shown and what
 * the backend and device parts print. ConsoleLog copies the console into a buffer for the life of
 * a test, so asserts can look for those printed lines. Number here reads one rendering and throws
 * at once, so taps follow a WaitFor for their page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Android.Terminal;
using LORRERA.Custom_Elements.Photos;
using Xamarin.Forms;
using Xunit;

namespace LORRERA.Tests
{
    /// <summary>
    /// Location tracking, scheduling photos, notifications, the single-ticket trip, contact and the virtual badge,
    /// driven on the screen. What the server and the device stand-ins saw is read from their console lines.
    /// </summary>
    [Collection(AppHost.Collection)]
    public class DeviceTests
    {
        // Fábio (120): visit 5120 in progress at E12A, visit 5121 next at E12B (about 2.7 km apart).
        const string AtVisitInProgress = "gps -23.5874 -46.6576", AtNextVisit = "gps -23.6100 -46.6670";

        [Fact]
        public void EachPositionIsSent_AndLeavingOneVisitAndReachingTheNextSendTheEvents()
        {
            // Created before signing in so the positions sent during login are captured; disposing
            // it at the end of the test puts the previous Console.Out back.
            using var log = new ConsoleLog();
            LogIn("12012012094", "tec123", "Olá, Fábio!", AtVisitInProgress);
            // The polls read this one object, so they see only changes made to it in place.
            var stats = Data.CurrentStats;
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => stats.ChamadoEmAndamento?.ID_VISITA_TAKI == "5120"
                && stats.ProximoChamado?.ID_VISITA_TAKI == "5121" && log.Contains("ATUALIZA_DADOS_TECNICO -> ok (120 at -23.58740,-46.65760)")), log.Text);
            // While the device stands at the visit in progress, no leaving event may have been
            // sent yet.
            Assert.DoesNotContain("SAIU_GEOLOCALIZACAO -> ok (visit 5120", log.Text);

            // This single move onto the next visit must yield both the leaving event and the
            // arriving event.
            Host.Command(AtNextVisit);

            Assert.True(Host.Pump(TimeSpan.FromSeconds(10), () => stats.ChamadoEmAndamento.TECNICO_SAIU_DO_LOCAL && stats.ProximoChamado.TECNICO_NO_LOCAL), log.Text);
            Assert.Contains("ATUALIZA_DADOS_TECNICO -> ok (120 at -23.61000,-46.66700)", log.Text);
            Assert.Contains("[ticket] ticket 31120: position -23.61000,-46.66700", log.Text);
            Assert.Contains("SAIU_GEOLOCALIZACAO -> ok (visit 5120 left)", log.Text);
            Assert.Contains("ENTROU_GEOLOCALIZACAO -> ok (visit 5121 arrived)", log.Text);
        }

        [Fact]
        public void WithoutTheLocationPermissionTheWarningShows()
        {
            // Set before LogIn so the app starts with location denied; it is cleared in finally
            // for the tests that follow.
            Environment.SetEnvironmentVariable("LORRERA_DENY_LOCATION", "1");
            try
            {
                using var log = new ConsoleLog();
                LogIn("11144477735", "tec123", "Olá, Bruno!");
                WaitFor("[WarningLocationPopup]", 20);
                Assert.Contains("Permissão de localização incompleta.", Host.Screen());

                Tap("MUDAR PERMISSÃO DE LOCALIZAÇÃO");
                Assert.Contains("[settings] app settings opened", log.Text);
                // The tap both opens the app settings and closes the warning.
                Assert.DoesNotContain("[WarningLocationPopup]", Host.Screen());
            }
            finally { Environment.SetEnvironmentVariable("LORRERA_DENY_LOCATION", null); }
        }

        [Fact]
        public async Task TheClientsPhotosAreRatedCommentedAndShared()
        {
            using var log = new ConsoleLog();
            LogIn("12012012094", "tec123", "Olá, Fábio!", AtVisitInProgress);
            WaitFor("ATENDIMENTO EM ANDAMENTO", 30);
            Tap("ATENDIMENTO EM ANDAMENTO");
            WaitFor("Ver (2)");
            Tap("Ver (2)");
            WaitFor("1/2");

            Tap("Sim");
            WaitFor("Resposta: Sim");
            // Tapping the second element showing (image) moves the viewer on to 2/2.
            Tap("(image)", 1);
            WaitFor("2/2");
            Tap("Não");
            Type("Entry", "Foto escura");
            // Rejecting a photo sends the comment typed in the Entry along with it.
            Tap("Enviar");
            WaitFor("Resposta: Não");
            // Read back from the backend: photo 120 has UTIL true, and 121 has UTIL false with the
            // comment.
            var fotos = await AppHost.Service.GetListaFotosAgendamento("5120");
            Assert.True(fotos.Single(f => f.ID_IMAGEM_AGENDAMENTO == 120).UTIL);
            Assert.Equal((false, "Foto escura"), fotos.Where(f => f.ID_IMAGEM_AGENDAMENTO == 121).Select(f => (f.UTIL.Value, f.COMENTARIO)).Single());

            Tap("f0a1c2d3-0121-4000-8000-000000000121.png");
            WaitFor("[PhotosSchedulePopup]");
            // Searches the top popup's logical tree for its one ZoomableImage and takes its URI,
            // or null if it has none.
            var shown = Host.Invoke(() => Descendants(Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.Last())
                .OfType<ZoomableImage>().Select(i => (i.Source as UriImageSource)?.Uri.ToString()).SingleOrDefault());
            Assert.EndsWith("/files/agendamento/f0a1c2d3-0121-4000-8000-000000000121.png", shown);
            Tap("(ButtonShare)");
            // Sharing is expected to print a download of exactly the URI the popup shows.
            Assert.Contains("[share] Download: " + shown, log.Text);
        }

        [Fact]
        public void TheListCountsTheUnread_MarksOneRead_AndEachOpensItsPage()
        {
            using var log = new ConsoleLog();
            LogIn("11144477735", "tec123", "Olá, Bruno!");
            // One notification is unread when the home appears; reading it must bring the count to
            // 0.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(10), () => Data.NotificationTotalPending == 1), Host.Screen());

            Tap("(ButtonNotifications)");
            WaitFor("[NotificationListPage]");
            Assert.Contains("Nova visita distribuída para você: chamado 20004.", Host.Screen());
            Tap("O cliente do chamado 20005 enviou fotos do local.");
            WaitFor("[IssuesPage]");
            Assert.Contains("NOTIFICACAO_MARCAR_LIDA -> ok (notification 2 read)", log.Text);
            Assert.True(Host.Pump(TimeSpan.FromSeconds(5), () => Data.NotificationTotalPending == 0));
            // The model is taken now so that, after the second notification, the visit it was
            // moved to can be checked on it.
            var issues = Model<IssuesPageModel>();

            Tap("(ButtonNotifications)");
            WaitFor("[NotificationListPage]");
            Tap("Nova visita distribuída para você: chamado 20004.");
            // Opening this notification moves the Issues model to visit 5004 and shows chamado
            // 20004.
            WaitFor("[UpdateStatusPage]", 15);
            Assert.Equal("5004", issues.VisitaTakiID);
            Assert.Contains("20004", Host.Screen());
            // The Issues tab asked for the visit list, which JSONServices fetches a second later for the
            // signed-in user: let it go out before the next test starts an app with nobody signed in.
            Host.Command("wait 2");
        }

        [Fact]
        public void TheTicketIsFound_TheTripStartsWithTheEstimateAndIsTracked_ThenCloses()
        {
            using var log = new ConsoleLog();
            // This account's home is IncidentPage, so the page's name marks the end of login.
            LogIn("27680315000", "zalme123", "[IncidentPage]");
            Type("Número Chamado", "20004");
            Tap("ENCONTRAR");
            // A ticket number that does not match is refused, and the trip button stays hidden.
            WaitFor("Numero de chamado inválido");
            Assert.DoesNotContain("ESTOU INDO", Host.Screen());

            Type("Número Chamado", "30021");
            Tap("ENCONTRAR");
            WaitFor("Chamado #30021 encontrado");
            Tap("(Label)", 1);   // the "+" beside the estimate (15 minutes a tap)
            Tap("(Label)", 1);
            // Two taps of 15 minutes each, starting from zero, give 0h30min, the text sent below
            // as the visit's observation.
            Assert.Contains("0h30min", Host.Screen());
            Tap("ESTOU INDO");
            WaitFor("Chamado #30021 em deslocamento");
            Assert.Contains("INCLUIR_OBS -> ok (visit 5021: Tempo estimado: 0h30min)", log.Text);

            Host.Command("gps -23.5100 -46.6300");
            // While the trip is under way, each new position is forwarded to the ticket.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(10), () => log.Contains("[ticket] ticket 30021: position -23.51000,-46.63000")), log.Text);

            Tap("CHEGUEI");
            // Arriving ends the trip at once, removing the banner and the visit in progress;
            // closing the ticket may come later, hence the poll.
            Assert.DoesNotContain("em deslocamento", Host.Screen());
            Assert.Null(Data.CurrentStats.ChamadoEmAndamento);
            Assert.True(Host.Pump(TimeSpan.FromSeconds(10), () => log.Contains("[ticket] ticket 30021: closed")), log.Text);
        }

        [Fact]
        public void TheContactPopupOpensTheChatOrCallsTheCentral()
        {
            using var log = new ConsoleLog();
            LogIn("11144477735", "tec123", "Olá, Bruno!");
            Tap("(button_call)");
            WaitFor("ESCOLHA UM CANAL DE ATENDIMENTO");
            Tap("CHAT");
            WaitFor("[ChatWebviewPage]");
            // The chat page's web view must show this exact address.
            Assert.Contains("(web page https://chat.example/WhatsAppbot/webchatnew/customwebchat.html?s=YOUR_WEBCHAT_SECRET&username=anonimo&parceiroNegocio=Teste)", Host.Screen());

            Tap("(ButtonBack)");
            WaitFor("[StartPage]");
            Tap("(button_call)");
            WaitFor("ESCOLHA UM CANAL DE ATENDIMENTO");
            Tap("LIGAR PARA A CENTRAL");
            // Calling the central opens a tel link and closes the popup.
            Assert.Contains("[launcher] open tel://08000000000", log.Text);
            Assert.DoesNotContain("ESCOLHA UM CANAL DE ATENDIMENTO", Host.Screen());
        }

        [Fact]
        public async Task TheBadgeShowsTheTechnicianAndHisPhoto()
        {
            LogIn("12012012094", "tec123", "Olá, Fábio!", AtVisitInProgress);
            Tap("(button_my_card)");
            WaitFor("[BadgePage]");
            Assert.Contains("Fábio Lima\nTécnico\nRG: 120456789\nCPF: 120.120.120-94", Host.Screen().Replace("\r", ""));

            // The badge page is the top modal, and its BindingContext is the model.
            var badge = Host.Invoke(() => (BadgePageModel)Application.Current.MainPage.Navigation.ModalStack.Last().BindingContext);
            // The photo loads after the page shows, so the source is polled until it becomes a
            // stream.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(10), () => badge.Imagem is StreamImageSource), Host.Screen());
            using var photo = await ((StreamImageSource)badge.Imagem).Stream(default);
            var bytes = new MemoryStream();
            await photo.CopyToAsync(bytes);
            // The photo shown must match, byte for byte, the profile picture the backend serves.
            Assert.Equal(AppHost.Backend.File("perfil/120.png").Value.Bytes, bytes.ToArray());
        }

        // ---- helpers ----

        static AppData Data => Host.Invoke(() => ((App)Application.Current).Data);

        /// <summary>The page model of the page on screen under the modals (through the navigation and tab pages).</summary>
        static T Model<T>() where T : class => Host.Invoke(() =>
        {
            // Starts at MainPage and steps through each container's CurrentPage until a page's
            // BindingContext is T; reaching a page that is not a container ends the walk with
            // null.
            var page = Application.Current.MainPage;
            while (page != null && !(page.BindingContext is T)) page = (page as IPageContainer<Page>)?.CurrentPage;
            return page?.BindingContext as T;
        });

        /// <summary>
        /// Depth-first: each logical child comes before its own descendants.
        /// </summary>
        static IEnumerable<Element> Descendants(Element e) => e.LogicalChildren.SelectMany(c => new[] { c }.Concat(Descendants(c)));

        static void LogIn(string cpf, string senha, string home, string gps = null)
        {
            AppHost.StartFresh();
            WaitFor("[CheckCPFPage]", 20);
            // The position is set before signing in, so one is already known when the home loads.
            if (gps != null) Host.Command(gps);
            Type("Entre seu CPF", cpf);
            Tap("ENTRAR");
            WaitFor("[LoginPage]");
            Type("EntryPassword", senha);
            Tap("ENTRAR");
            WaitFor(home, 20);
        }

        static void WaitFor(string text, int seconds = 10) =>
            Assert.True(Host.Pump(TimeSpan.FromSeconds(seconds), () => Host.Screen().Contains(text)), $"no \"{text}\" on:\n{Host.Screen()}");

        /// <summary>
        /// nth counts matching numbered lines from 0, so 1 means the second match.
        /// </summary>
        static void Tap(string text, int nth = 0) => Host.Command("tap " + Number(text, nth));

        static void Type(string field, string value) => Host.Command($"type {Number(field)} {value}");

        /// <summary>The number of the <paramref name="nth"/> numbered element (from 0) whose line holds <paramref name="text"/>.</summary>
        static string Number(string text, int nth = 0)
        {
            var screen = Host.Screen();
            // Reads a single rendering and throws with that screen if nothing matches.
            var line = screen.Split('\n').Where(l => l.StartsWith("[") && l.Contains(text)).Skip(nth).FirstOrDefault()
                ?? throw new Xunit.Sdk.XunitException($"no \"{text}\" on:\n{screen}");
            return line.Substring(1, line.IndexOf(']') - 1);
        }

        /// <summary>What the in-process server and the device stand-ins print on the console while it lives.</summary>
        sealed class ConsoleLog : IDisposable
        {
            /// <summary>
            /// Kept so Dispose can restore it; a second ConsoleLog would capture the first one's
            /// writer and restore that in turn.
            /// </summary>
            readonly TextWriter previous = Console.Out;
            readonly StringBuilder text = new StringBuilder();

            /// <summary>
            /// Synchronized serialises writes from other threads; the Tee also locks the buffer
            /// because Text reads it from the test thread.
            /// </summary>
            public ConsoleLog() => Console.SetOut(TextWriter.Synchronized(new Tee(text, previous)));

            public string Text { get { lock (text) return text.ToString(); } }
            public bool Contains(string s) => Text.Contains(s);
            public void Dispose() => Console.SetOut(previous);

            sealed class Tee : TextWriter
            {
                readonly StringBuilder text;
                readonly TextWriter other;
                public Tee(StringBuilder text, TextWriter other) { this.text = text; this.other = other; }
                public override Encoding Encoding => Encoding.UTF8;
                /// <summary>
                /// The base TextWriter routes its other Write and WriteLine overloads to these two,
                /// so every console line reaches both the buffer and the previous writer.
                /// </summary>
                public override void Write(char value) { lock (text) text.Append(value); other.Write(value); }
                public override void Write(string value) { lock (text) text.Append(value); other.Write(value); }
            }
        }
    }
}
