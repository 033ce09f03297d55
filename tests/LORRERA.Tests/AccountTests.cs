/*
 * Drives the app's account flows through the text host. Each test either starts the app on an
 * empty data folder (Start, via AppHost.StartFresh) or reopens it on the same folder with
 * Host.Start<MainActivity>. It then types and taps through elements found by their on-screen text,
 * and checks the screen, the stored settings or the backend's store. Number turns a label into the
 * element number that the host's "tap" and "type" commands take, by scanning the rendered screen
 * for the first bracketed line that holds the text. WaitFor and Host.Pump poll for up to 30
 * seconds, so each step waits on the app instead of sleeping. Process-wide changes such as the
 * HTTP client, the network mode and the photo variable are undone in finally blocks, because the
 * collection runs its tests one after another in one process.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Akavache;
using Android.Terminal;
using LORRERA.Droid;
using LORRERA.Services;
using LORRERA.Services.Responses;
using SkiaSharp;
using Xamarin.Forms;
using Xunit;

namespace LORRERA.Tests
{
    /// <summary>Account and session, driven on the screen as a user would.</summary>
    [Collection(AppHost.Collection)]
    public class AccountTests
    {
        [Fact]
        public void CpfLeadsToLoginSignUpOrConfirmation_AndABadOneIsRefused()
        {
            // A CPF the app refuses keeps CheckCPFPage as the root and puts the error text on
            // screen. No page is pushed, so the same field is still there for the Identify calls
            // that follow.
            Start();
            Tap("ENTRAR");
            Type("Entre seu CPF", "11144477736");
            Tap("ENTRAR");
            Assert.IsType<CheckCPFPage>(AppHost.Root);
            Assert.Contains("CPF inválido", Host.Screen());

            // Each of these CPFs leads to a different page, which is recognised by its bracketed
            // page name on screen. "back" returns to the CPF page, so the next Identify finds the
            // CPF field again.
            Identify("11144477735", "[LoginPage]");
            Host.Command("back");
            Identify("38492017759", "[UserDetailsPage]");
            Host.Command("back");
            Identify("45823901615", "[FirstAccessPage]");
            Host.Command("back");

            // With the server out of reach, the request is tried again and the failure shown.
            var httpClient = typeof(JSONServices).GetField("_httpClient", BindingFlags.NonPublic | BindingFlags.Static);
            // The client is a private static of JSONServices, so it is read by reflection and
            // kept. It is then replaced by a client whose handler fails every send. The finally
            // block restores the kept client even when an assertion throws, and later tests depend
            // on that.
            var reachable = httpClient.GetValue(null);
            httpClient.SetValue(null, new HttpClient(new Unreachable()));
            try
            {
                // The error dialog comes only after the retries have also failed, so this
                // 30-second wait covers all of them.
                Identify("11144477735", "Ocorreu um erro");
                Host.Command("OK");
                Host.Command("wait 3");   // the last try, two seconds on, fails too: let it end before the client is put back
            }
            finally { httpClient.SetValue(null, reachable); }
        }

        /// <summary>
        /// Throws HttpRequestException on every request, so each call through the swapped client
        /// fails as a refused connection would, without any network traffic.
        /// </summary>
        sealed class Unreachable : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken) =>
                throw new HttpRequestException("Connection refused");
        }

        [Fact]
        public void PasswordReachesHome_AndTheNextStartLogsInByItself_OnlineAndOffline()
        {
            Start();
            Identify("11144477735", "[LoginPage]");
            // A wrong password leaves the login page up and shows the refusal message. The right
            // password, typed into the same field, then reaches home.
            Type("EntryPassword", "errada");
            Tap("ENTRAR");
            WaitFor("Login/Senha inválidos.");
            Type("EntryPassword", "tec123");
            Tap("ENTRAR");
            AtHome("Olá, Bruno!");
            Assert.Contains("CHAMADOS", Host.Screen());
            // A technician's home has the calls tab but not the distribution tab that the admin
            // test expects.
            Assert.DoesNotContain("DISTRIBUIR", Host.Screen());
            // The settings file in this run's data folder must not contain the password as plain
            // text.
            Assert.DoesNotContain("tec123", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("LORRERA_DATA"), "settings.json")));

            // This reopens on the same data folder and nothing is typed, so reaching home proves
            // the stored credentials log in by themselves.
            Host.Start<MainActivity>();
            AtHome("Olá, Bruno!");

            // With the host's network off, the start must still reach home from stored data and
            // say there is no connection. The finally block switches Wi-Fi back on, so later tests
            // are not left offline.
            Host.Command("net offline");
            try
            {
                Host.Start<MainActivity>();
                WaitFor("Olá, Bruno!");
                Assert.Contains("Não há conexão com a internet", Host.Screen());
            }
            finally
            {
                Host.Command("net wifi");
                Host.Command("wait 2"); // the home page refreshes as the connection returns: let it end here
            }
        }

        [Fact]
        public void AdminGetsFourTabs_AndProfile3TheIncidentPage()
        {
            // An admin's home shows the distribution and technicians tabs as well as the ones a
            // technician gets.
            LogIn("52998224725", "admin123", "Olá, Ana!");
            Assert.Contains("DISTRIBUIR", Host.Screen());
            Assert.Contains("TÉCNICOS", Host.Screen());

            // A fresh start and a different user: after login this user lands on the incident page
            // instead of home.
            Start();
            Identify("27680315000", "[LoginPage]");
            Type("EntryPassword", "zalme123");
            Tap("ENTRAR");
            WaitFor("[IncidentPage]");
        }

        [Fact]
        public async Task SignUpFillsTheAddressFromTheCep_TakesThePhoto_AndGoesToTheSmsStep()
        {
            // The photo is picked first, through the file named in LORRERA_PHOTO. After that, each
            // field is located below its label, because several of them share the name "entry".
            Start();
            Identify("75494058409", "[UserDetailsPage]");
            WithPhoto(() => Tap("FOTO"));
            Type("entry", "Rafael Souza", after: "NOME COMPLETO");
            Type("entry", "445566778", after: "RG");
            Type("entry", "11222333000181", after: "CNPJ");
            Type("entry", "rafael@lorrera.example", after: "E-MAIL");
            // Each phone row has two fields. The DDD field and the quoted "Entry" number field are
            // searched below their own row label, so the mobile and landline numbers do not end up
            // in each other's row.
            Type("DDD", "11", after: "CELULAR (DDD E NÚMERO)");
            Type("\"Entry\"", "987654321", after: "CELULAR (DDD E NÚMERO)");
            Type("DDD", "11", after: "TELEFONE FIXO (DDD E NÚMERO)");
            Type("\"Entry\"", "33334444", after: "TELEFONE FIXO (DDD E NÚMERO)");
            // Typing the CEP makes the app fill in the street and district. The wait and the
            // assert check both before the form continues.
            Type("entry", "01504000", after: "CEP");
            WaitFor("Rua Vergueiro");
            Assert.Contains("Paraíso", Host.Screen());
            Type("entry", "55", after: "NÚMERO");
            Type("entry", "rafa123", after: "SENHA DE ACESSO");
            Type("entry", "rafa123", after: "REPITA A SENHA DE ACESSO");
            // After sending, the first-access page opens, the backend holds an SMS token for this
            // CPF, and the service reports the technician as awaiting confirmation.
            Tap("button ENVIAR");

            WaitFor("[FirstAccessPage]");
            Assert.NotNull(AppHost.Backend.SmsToken("75494058409"));
            Assert.Equal(WebService.StatusTecnico.AguardandoConfirmacao, await AppHost.Service.ConsultaTecnico("75494058409"));
        }

        [Fact]
        public async Task TheSmsTokenConfirms_AndAWrongOneIsRefused()
        {
            Start();
            Identify("09588708885", "[FirstAccessPage]");
            // Asking for the SMS shows a dialog that has to be dismissed before the token field
            // can be reached.
            Tap("TOQUE AQUI");
            WaitFor("SMS enviado.");
            Host.Command("OK");

            // A token the backend did not issue is refused first. The real token is then read from
            // the backend's store and typed into the same field, after which the service reports
            // the technician as registered.
            Type("entry", "000000", after: "recebeu via SMS");
            Tap("ENVIAR");
            WaitFor("Token incorreto.");
            Type("entry", AppHost.Backend.SmsToken("09588708885"), after: "recebeu via SMS");
            Tap("ENVIAR");
            WaitFor("Senha cadastrada com sucesso.");
            Assert.Equal(WebService.StatusTecnico.Cadastrado, await AppHost.Service.ConsultaTecnico("09588708885"));
        }

        [Fact]
        public void ForgotPasswordSetsANewOneWithTheSmsToken()
        {
            Start();
            Identify("84177014605", "[LoginPage]");
            // Recovery asks for confirmation, then for the SMS token taken from the backend's
            // store and the new password twice. After the reset, the login page accepts only the
            // new password, and that login has to reach home.
            Tap("ESQUECI A SENHA");
            WaitFor("Deseja iniciar o processo de recuperação de senha?");
            Host.Command("OK");
            WaitFor("[PasswordRecoveryPage]");
            Type("EntryToken", AppHost.Backend.SmsToken("84177014605"));
            Type("EntryPassword", "heitor456");
            Type("EntryPasswordConfirmation", "heitor456");
            Tap("ENVIAR");
            WaitFor("Senha redefinida. Você será redirecionado ao login.");
            Host.Command("OK");

            WaitFor("[LoginPage]");
            Type("EntryPassword", "heitor456");
            Tap("ENTRAR");
            AtHome("Olá, Heitor!");
        }

        [Fact]
        public void PasswordChangedFromTheMenu_IsTheOneTheNextStartLogsInWith()
        {
            // Changing the password from the menu requires the current one. The restart on the
            // same data folder then reaches home, which shows the stored credentials were replaced
            // by the new password.
            LogIn("19474773823", "iara123", "Olá, Iara!");
            Menu("ALTERAR SENHA");
            WaitFor("[PasswordRecoveryPage]");
            Type("EntryCurrentPassword", "iara123");
            Type("EntryPassword", "iara456");
            Type("EntryPasswordConfirmation", "iara456");
            Tap("SALVAR");
            WaitFor("Senha alterada com sucesso!");
            Host.Command("OK");

            Host.Start<MainActivity>();
            AtHome("Olá, Iara!");
        }

        [Fact]
        public async Task ProfileDataAndPhotoAreSavedFromTheMenu()
        {
            LogIn("65947716984", "joao123", "Olá, João!");
            Menu("EDITAR DADOS");
            // The form loads the stored data. Waiting until the stored street shows means the form
            // holds the user's data before the name is changed and saved.
            WaitFor("Editar dados cadastrais");
            WaitFor("Rua Teodoro Sampaio");
            WithPhoto(() => Tap("FOTO"));
            Type("entry", "João Pedro Editado", after: "NOME COMPLETO");
            Tap("SALVAR");
            WaitFor("Alterações efetuadas com sucesso!");
            Host.Command("OK");

            // Logging in through the service reads back what the server now stores: the edited
            // name, and a profile photo path under the profile files.
            var user = (await AppHost.Service.LoginTecnico("65947716984", "joao123")).TECNICO;
            Assert.Equal("João Pedro Editado", user.NM_PRESTADOR_TECNICO);
            Assert.Contains("/files/perfil/704-", user.PERFIL_BUCKET_AWS);
        }

        [Fact]
        public void LogoutClearsTheCredentials_AndTheNextStartAsksForTheCpf()
        {
            LogIn("11144477735", "tec123", "Olá, Bruno!");
            Menu("SAIR");
            WaitFor("Deseja realmente efetuar logoff?");
            Host.Command("Sim");
            // Logout must bring back the CPF page and leave both stored credentials as empty
            // strings. A restart on the same data folder then stops at the CPF page instead of
            // logging in.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => AppHost.Root is CheckCPFPage), Host.Screen());
            Assert.Equal("", Settings.Login);
            Assert.Equal("", Settings.Password);

            Host.Start<MainActivity>();
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => AppHost.Root is CheckCPFPage), Host.Screen());
        }

        [Fact]
        public void AccountRemovalIsRequestedFromThePopup()
        {
            LogIn("71776982053", "karina123", "Olá, Karina!");
            Menu("CONFIGURAÇÕES");
            WaitFor("SOLICITAR REMOÇÃO DO USUÁRIO");   // the settings open once the command's two-second lock has passed
            Tap("SOLICITAR REMOÇÃO DO USUÁRIO");
            WaitFor("[RemoveUserPopup]");
            Tap("PEDIR PARA REMOVER");
            WaitFor("A sua solicitação de descadastramento foi enviada com sucesso.");
        }

        [Fact]
        public async Task EnvironmentSwitchIsRefusedWhileUploadsWait_ElseClearsCachesAndFlips()
        {
            Start();
            // The sync manager is created while the app starts. The test waits until it exists,
            // then reads it on the UI thread through Host.Invoke.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(10), () => ((App)Application.Current).CurrentSyncManaer != null));
            var sync = Host.Invoke(() => ((App)Application.Current).CurrentSyncManaer);
            var visita = new VisitaPrestador { ID_VISITA_TAKI = "queued", ID_CHAMADO = "queued" };
            // One queued status update is enough for the environment switch to be refused with the
            // upload warning, and the setting stays unchanged. The switch is reached by tapping
            // the first element shown as a StackLayout.
            await sync.CacheRequest("{}", CacheRequestType.StatusUpdate, visita);
            Tap("(StackLayout)");
            WaitFor("Existe(m) chamado(s) que necessitam de upload.");
            Host.Command("OK");
            Assert.False(Settings.UseDevEnvironment);

            // Deleting the queued item and recounting lets the switch go ahead. A cached
            // "materiais" entry is inserted first so the test can check that the switch clears it.
            await SyncManager.Database.DeleteItemAsync(await SyncManager.Database.GetItemByVisitaIDAsync("queued"));
            await sync.TotalItemToUpload();
            await BlobCache.LocalMachine.InsertObject("materiais", "cached");
            Tap("(StackLayout)");
            WaitFor("Deseja realmente trocar para o ambiente de HOMOLOGAÇÃO?");
            Host.Command("Sim");
            // Once the setting flips, the base address points at the homologation API. The cached
            // key is gone, so reading it throws.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => Settings.UseDevEnvironment), Host.Screen());
            Assert.EndsWith("/hml/api", WebService.Environment.Current.BaseAddress);
            await Assert.ThrowsAnyAsync<Exception>(async () => await BlobCache.LocalMachine.GetObject<string>("materiais"));
        }

        [Fact]
        public void SettingsKeepWiFiOnlyUpload_ForceSync_AndShowTheLocationPermission()
        {
            LogIn("11144477735", "tec123", "Olá, Bruno!");
            Menu("CONFIGURAÇÕES");
            // The settings page reports the location permission state. One tap on the Wi-Fi-only
            // label changes both the stored setting and the checkbox image.
            WaitFor("Permissão de localização ativada corretamente.");
            Assert.False(Settings.UploadPhotosOnlyOnWiFi);
            var data = ((App)Application.Current).Data;
            Assert.Equal("ic_check_box_outline_blank_black_24dp.png", data.ImageCheckboxWiFi);   // the box beside the label
            Tap("Enviar fotos somente via Wi-Fi");
            Assert.True(Settings.UploadPhotosOnlyOnWiFi);
            Assert.Equal("ic_check_box_black_24dp.png", data.ImageCheckboxWiFi);
            // A forced sync must end with the closing message within the wait.
            Tap("SINCRONIZAR AGORA");
            WaitFor("Sincronização encerrada.");
        }

        // ---- the user's hands

        static void Start()
        {
            // Creates a new empty data folder, then waits for the CPF page, which is the first
            // page for a user with nothing stored. On timeout, the failure message carries the
            // screen.
            AppHost.StartFresh();
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => AppHost.Root is CheckCPFPage), Host.Screen());
        }

        static void Identify(string cpf, string page)
        {
            // Types the CPF, submits it, and waits for the page name or text that the caller
            // expects next.
            Type("Entre seu CPF", cpf);
            Tap("ENTRAR");
            WaitFor(page);
        }

        static void LogIn(string cpf, string password, string greeting)
        {
            // Fresh start, CPF, password, then AtHome, so every test that uses this begins from an
            // empty data folder with the home refresh already finished.
            Start();
            Identify(cpf, "[LoginPage]");
            Type("EntryPassword", password);
            Tap("ENTRAR");
            AtHome(greeting);
        }

        static void Menu(string item)
        {
            // Taps the menu button, then the item found by its text on the new screen.
            Tap("(ButtonMenu)");
            Tap(item);
        }

        static void WithPhoto(Action pick)
        {
            // The "camera" picture the media-picker stand-in returns.
            var file = Path.Combine(Directory.CreateTempSubdirectory("photo-").FullName, "eu.jpg");
            // Writes a one-colour 64 by 48 JPEG into a new temp folder. The file is named in
            // LORRERA_PHOTO only while pick runs; the finally block clears the variable even if
            // pick throws.
            using (var bitmap = new SKBitmap(64, 48))
            {
                bitmap.Erase(SKColors.SteelBlue);
                using (var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 90))
                    File.WriteAllBytes(file, data.ToArray());
            }
            Environment.SetEnvironmentVariable("LORRERA_PHOTO", file);
            try { pick(); }
            finally { Environment.SetEnvironmentVariable("LORRERA_PHOTO", null); }
        }

        /// <summary>The home page refreshes the visits as it opens (a 1 s throttle in JSONServices): let that end
        /// while this app and its user are still current.</summary>
        static void AtHome(string greeting)
        {
            WaitFor(greeting);
            Host.Command("wait 2");
        }

        /// <summary>
        /// Polls the rendered screen for up to 30 seconds. On timeout, the message includes the
        /// screen as it was then.
        /// </summary>
        static void WaitFor(string text) =>
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => Host.Screen().Contains(text)), $"no \"{text}\" on:\n{Host.Screen()}");

        /// <summary>
        /// Tap and Type send host commands addressed by element number. Type places the value after
        /// the number, for example "type 7 11144477736".
        /// </summary>
        static void Tap(string text) => Host.Command("tap " + Number(text));

        static void Type(string field, string value, string after = null) => Host.Command($"type {Number(field, after)} {value}");

        /// <summary>The number of the first element on screen whose line holds <paramref name="text"/> (below the line <paramref name="after"/>).</summary>
        static string Number(string text, string after = null)
        {
            var lines = Host.Screen().Split('\n');
            var from = after == null ? 0 : Array.FindIndex(lines, l => l.Trim() == after);
            var line = lines.Skip(Math.Max(from, 0)).FirstOrDefault(l => l.StartsWith("[") && l.Contains(text))
                ?? throw new Xunit.Sdk.XunitException($"no \"{text}\" on:\n{string.Join("\n", lines)}");
            // Element lines begin with "[n]", so the number is the text between the opening
            // bracket and the first ']': "[12] button ENTRAR" gives "12".
            return line.Substring(1, line.IndexOf(']') - 1);
        }
    }
}
