/*
 * Drives a visit's checklists through the screen as a technician would. Each test signs in from an
 * empty data folder and taps elements by the number the host prints before each screen line.
 * Photos and videos are fed in through LORRERA_PHOTO and LORRERA_CAMERA_VIDEO, and the backend's
 * stored visit and files are polled for the result. The two offline tests skip the screens: they
 * call WebService and the SyncManager directly to fill the upload queue, then switch the network
 * and check what the queue sends, and in which order.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Android.Terminal;
using LORRERA.API;
using LORRERA.Custom_Elements.StopWatchControl;
using LORRERA.Services;
using LORRERA.Services.Responses;
using SkiaSharp;
using Xamarin.Forms;
using Xamvvm;
using Xunit;

namespace LORRERA.Tests
{
    /// <summary>
    /// The visit's checklists, the client's review and signature, the sending and finish and the
    /// offline queue, on Ana's visits 5007 and 5009 and on the visits 11001 (Lucas) and 11002 (Marina), both on
    /// the way: each is started, its start checklist sent, then finished.
    /// </summary>
    [Collection(AppHost.Collection)]
    public class ChecklistTests
    {
        /// <summary>
        /// A required answer left empty blocks sending with a warning; once it is filled, the
        /// checklist and its photo reach the backend.
        /// </summary>
        [Fact]
        public void TheStartChecklistRefusesAnEmptyRequiredAnswer_ThenGoesWithItsPhoto()
        {
            LogIn("52998224725", "admin123", "Olá, Ana!");
            Tap("ATENDIMENTO EM ANDAMENTO");
            Tap("PREENCHER CHECKLIST");
            WaitFor("[ChecklistPage]");
            Assert.Contains("Confira o local antes de iniciar o serviço.", Host.Screen());   // the label

            Tap("Sim", after: "O produto está no local da instalação?");
            AddPhoto("fachada-5007.png");
            Tap("ENVIAR");
            WaitFor("Preencha todos os campos obrigatórios do checklist");   // "Estado da embalagem" is empty
            Host.Command("OK");

            // The option list is found by its placeholder text and set by element number; the
            // free-text answer below is found the same way, through its editor.
            Host.Command($"pick {Number("Selecione uma opção")} Lacrada");
            Host.Command($"type {Number("editor")} Caixa sem avarias");
            Tap("ENVIAR");

            // The upload may still be under way after the tap, so the backend's copy of the visit
            // is polled until its FL_RSP_QUEST_PREVISITA turns 1.
            WaitForServer("5007", v => (int)v["FL_RSP_QUEST_PREVISITA"] == 1);
            Assert.NotNull(AppHost.Backend.File("visita/5007/3-fachada-5007.png"));
        }

        [Fact]
        public void AfterARestartTheReviewKeepsTheStartAnswers_AndThePhotographedSignatureIsFittedTo1280()
        {
            LogIn("11011101122", "tec123", "Olá, Lucas!");
            StartTheService("local-11001.png");
            // Restart keeps LORRERA_DATA but clears the upload-queue database and
            // JSONServices.Current, so what the review shows afterwards comes from stored data.
            AppHost.Restart();
            WaitFor("Olá, Lucas!");
            Tap("ATENDIMENTO EM ANDAMENTO");
            FillTheFinishChecklist("servico-11001.png");
            Assert.Contains("Estado da embalagem\nLacrada", Host.Screen().Replace("\r", ""));
            // The review holds both the start photo, taken before the restart, and the finish
            // photo; sorting by file name makes their order irrelevant.
            Assert.Equal(new[] { "local-11001.png", "servico-11001.png" },
                Host.Invoke(() => ((ClientReviewView)Top()).ViewModel.Fotos.Select(f => Path.GetFileName(f.ImageUri)).OrderBy(f => f)));
            Tap("Declaro que o serviço foi executado");

            var signature = Path.Combine(Directory.CreateTempSubdirectory("signature-").FullName, "assinatura-11001.png");
            File.WriteAllBytes(signature, Picture(2000, 1500));
            // The tap is expected to take this file as the photographed signature; the variable is
            // cleared in finally so a later tap cannot reuse it.
            Environment.SetEnvironmentVariable("LORRERA_PHOTO", signature);
            try { Tap("FOTO DA ASSINATURA"); }
            finally { Environment.SetEnvironmentVariable("LORRERA_PHOTO", null); }

            WaitFor("Serviço finalizado com sucesso!");
            // The kept signature is base64 image data on the visit's INTERNO_ASSINATURA_OBTIDA
            // attachment.
            var kept = Host.Invoke(() => ((SendChecklistView)Top()).ViewModel.Visita.Anexos[StatusMobile.INTERNO_ASSINATURA_OBTIDA].AssinaturaBase64);
            // The 2000 x 1500 picture comes back as 1280 x 960: both sides are multiplied by
            // 1280/2000 = 0.64, so the 4:3 shape is kept.
            using (var image = SKBitmap.Decode(Convert.FromBase64String(kept)))
                Assert.Equal((1280, 960), (image.Width, image.Height));
        }

        /// <summary>
        /// Starts and finishes in one session with a recorded video and a drawn signature; every
        /// answer and file must reach the backend, and the visit in progress must be cleared.
        /// </summary>
        [Fact]
        public void StartedAndFinishedInOneSession_TheDrawnSignatureAndTheAnsweredChecklistsAreSent_AndTheVisitInProgressCleared()
        {
            LogIn("11021102210", "tec123", "Olá, Marina!");
            StartTheService("local-11002.png");
            var video = Path.Combine(Directory.CreateTempSubdirectory("video-").FullName, "video-11002.mp4");
            File.WriteAllBytes(video, new byte[1500 * 1024]);
            Environment.SetEnvironmentVariable("LORRERA_CAMERA_VIDEO", video);
            try
            {
                FillTheFinishChecklist("servico-11002.png", () =>
                {
                    // Extra answers for the finish checklist go in through the callback, before
                    // FillTheFinishChecklist adds its photo and opens the review.
                    Host.Command($"type {Number("editor", after: "Considerações Finais")} Cliente satisfeito");
                    Tap("Abrir a Câmera");
                    WaitFor("[CameraPage]");
                    Tap("Gravar vídeo");
                    Tap("Parar");
                    Tap("Salvar");
                    WaitFor("Trocar vídeo");
                });
            }
            finally { Environment.SetEnvironmentVariable("LORRERA_CAMERA_VIDEO", null); }
            Tap("Declaro que o serviço foi executado");
            Tap("ASSINATURA DIGITAL");
            WaitFor("[SignaturePage]");
            // Draws one stroke through these points on the signature pad; the backend's
            // assinatura.png is decoded later to prove something was sent.
            Host.Command("sign 10,10 60,40 120,20 180,60");
            Tap("ENVIAR");
            WaitFor("Serviço finalizado com sucesso!");
            // The stopwatch is started just before leaving, so the IsRunning check after VOLTAR A
            // LISTA DE CHAMADOS shows that going back stops it.
            Host.Invoke(() => XamvvmIoC.Resolve<IStopWatch>().Start());

            Tap("VOLTAR A LISTA DE CHAMADOS");
            WaitFor("Olá, Marina!");
            Assert.DoesNotContain("ATENDIMENTO EM ANDAMENTO", Host.Screen());
            Assert.False(Host.Invoke(() => XamvvmIoC.Resolve<IStopWatch>().IsRunning()));
            WaitForServer("11002", v => (int)v["ID_STATUS_MOBILE"] == (int)StatusMobile.SERVICO_FINALIZADO && (int)v["FL_RSP_QUEST_POSVISITA"] == 1);
            var answered = AppHost.Backend.Visit("11002");
            // Beside FL_RSP_QUEST_POSVISITA, checked above, only FL_RSP_QUEST_PREVISITA is 1;
            // FL_RSP_QUEST_VISITAPERDIDA and FL_RSP_QUEST_DEFEITOPRODUTO stay 0.
            Assert.Equal((1, 0, 0), ((int)answered["FL_RSP_QUEST_PREVISITA"], (int)answered["FL_RSP_QUEST_VISITAPERDIDA"], (int)answered["FL_RSP_QUEST_DEFEITOPRODUTO"]));
            Assert.NotNull(AppHost.Backend.File("visita/11002/4-servico-11002.png"));
            var signature = AppHost.Backend.File("visita/11002/assinatura.png");
            Assert.NotNull(signature);
            using (var drawn = SKBitmap.Decode(signature.Value.Bytes))
                Assert.NotNull(drawn);

            // The video went to the queue in parts; the next resume sends them and closes it.
            Host.Command("resume");
            // resume sets the queue going; the test first waits for the file named part_2.2, then
            // for an empty, idle queue.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => AppHost.Backend.File("video/11002/video_part_video-11002.mp4.part_2.2") != null));
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => Sync.TotalToUpload == 0 && !Sync.IsUploadingData));
        }

        /// <summary>
        /// Six requests of different kinds are queued while offline and none reaches the backend; a
        /// forced sync on WiFi then sends them in a fixed order of kinds, with no failures.
        /// </summary>
        [Fact]
        public async Task Offline_TheQueueKeepsEachKindAndForceSyncSendsThemInTheCodesOrder()
        {
            LogIn("52998224725", "admin123", "Olá, Ana!");
            var visita = (await AppHost.Service.ChamadosDisponiveis("10", "101", DateTime.Today)).Single(v => v.ID_VISITA_TAKI == "5009");
            // Restores the visit's attachments so that Anexos[SERVICO_INICIADO] and its question
            // list exist for the answer set below.
            visita = await JSONServices.Current.RestaurarAnexosVisita(visita);
            var photo = Path.Combine(Directory.CreateTempSubdirectory("photo-").FullName, "portao-5009.png");
            File.WriteAllBytes(photo, Picture(40, 30));
            var video = Path.Combine(Directory.CreateTempSubdirectory("video-").FullName, "video-5009.mp4");
            File.WriteAllBytes(video, new byte[1000]);
            // This is the folder where the queue keeps each request's body; with six items queued
            // it holds six files.
            var contents = Path.Combine(Environment.GetEnvironmentVariable("LORRERA_DATA"), "CachedRequests", "Contents");

            // While offline, every call below is queued instead of sent, which is why the backend
            // still shows DISTRIBUIDO afterwards.
            Host.Command("net offline");
            await AppHost.Service.UpdateStatusMobile(visita, StatusMobile.A_CAMINHO, DateTime.Now, RequestConfig.ThruSyncManager);
            await AppHost.Service.AddTarefa(visita, VisitaPrestador.Tarefa.Create(new VisitaPrestador.TipoTarefa { ID_TIPO_TAREFA = 3 }, 1));
            await AppHost.Service.UpdateScheduleConfirm(new[] { visita });
            visita.Anexos[StatusMobile.SERVICO_INICIADO].Perguntas.LISTA_PERGUNTA[1].ANSWER.DS_RESPOSTA = "Sim";
            await AppHost.Service.SendChecklist(visita, StatusMobile.SERVICO_INICIADO);
            await AppHost.Service.EnviarFoto(visita, photo, false, StatusMobile.A_CAMINHO);
            // Each part SplitFile returns is queued as its own video request. The total of 6 below
            // is StatusUpdate, Tasks, ScheduleConfirm, Document and Photo plus one video part, so
            // this 1000-byte file yields a single part.
            foreach (var part in await DependencyService.Get<IFileService>().SplitFile(1, video, contents))
                await Sync.CacheRequestVideo(part, "5009");

            Assert.Equal(6, await Sync.TotalItemToUpload());
            Assert.Equal(6, Directory.GetFiles(contents).Length);
            Assert.Equal(StatusMobile.DISTRIBUIDO, (StatusMobile)(int)AppHost.Backend.Visit("5009")["ID_STATUS_MOBILE"]);

            Host.Command("net wifi");
            // Runs the command on the UI thread; its progress is read back from SyncLog until the
            // closing line appears.
            Host.Invoke(() => ((App)Application.Current).Data.ForceSyncCommand.Execute(null));
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => ((App)Application.Current).Data.SyncLog?.Contains("Sincronização encerrada.") == true));

            // Keeps the lines holding both "Enviando " and " - ", and takes the word right after
            // "Enviando " as the kind of each item sent.
            var sent = ((App)Application.Current).Data.SyncLog.Split('\n').Where(l => l.Contains("Enviando ") && l.Contains(" - ")).Select(l => l.Split("Enviando ")[1].Split(' ')[0]);
            Assert.Equal(new[] { "StatusUpdate", "Tasks", "ScheduleConfirm", "Document", "Photo", "Video" }, sent);
            Assert.Contains("Itens enviados com sucesso : 6. Itens que houveram falha : 0", ((App)Application.Current).Data.SyncLog);
            Assert.Equal(0, await Sync.TotalItemToUpload());
            // The queued files may go a little after the log closes, so their folder is polled
            // until it is empty.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(10), () => Directory.GetFiles(contents).Length == 0));
            var server = AppHost.Backend.Visit("5009");
            Assert.Equal(StatusMobile.A_CAMINHO, (StatusMobile)(int)server["ID_STATUS_MOBILE"]);
            Assert.Equal(1, (int)server["FL_RSP_QUEST_PREVISITA"]);
            Assert.Contains(server["LISTA_TAREFAS"].AsArray(), t => (int)t["ID_TIPO_TAREFA"] == 3);
            Assert.NotNull(AppHost.Backend.File("visita/5009/1-portao-5009.png"));
            Assert.NotNull(AppHost.Backend.File("video/5009/video_part_video-5009.mp4.part_1.1"));
        }

        /// <summary>
        /// With UploadPhotosOnlyOnWiFi on, a queued photo stays queued on cellular and goes out
        /// once the network is WiFi.
        /// </summary>
        [Fact]
        public async Task Offline_WithPhotosOnlyOnWiFi_APhotoWaitsOnCellularUntilWiFi()
        {
            LogIn("52998224725", "admin123", "Olá, Ana!");
            var visita = (await AppHost.Service.ChamadosDisponiveis("10", "101", DateTime.Today)).Single(v => v.ID_VISITA_TAKI == "5009");
            var photo = Path.Combine(Directory.CreateTempSubdirectory("photo-").FullName, "muro-5009.png");
            File.WriteAllBytes(photo, Picture(40, 30));
            // This setting is static and shared by the whole process; it is reset in finally so
            // later tests upload photos on any network.
            Settings.UploadPhotosOnlyOnWiFi = true;
            try
            {
                Host.Command("net cellular");
                await AppHost.Service.EnviarFoto(visita, photo, false, StatusMobile.A_CAMINHO);
                Host.Command("resume");
                // Waits for the resume on cellular to settle; the photo must then still be the one
                // queued item and absent from the backend.
                Assert.True(Host.Pump(TimeSpan.FromSeconds(10), () => !Sync.IsUploadingData));
                Assert.Equal(1, await Sync.TotalItemToUpload());
                Assert.Null(AppHost.Backend.File("visita/5009/1-muro-5009.png"));

                Host.Command("net wifi");
                Host.Command("resume");
                Assert.True(Host.Pump(TimeSpan.FromSeconds(10), () => AppHost.Backend.File("visita/5009/1-muro-5009.png") != null));
                Assert.True(Host.Pump(TimeSpan.FromSeconds(10), () => Sync.TotalToUpload == 0));
            }
            finally { Settings.UploadPhotosOnlyOnWiFi = false; }
        }

        // ---- the technician's hands

        static byte[] Picture(int width, int height)
        {
            // A solid-colour PNG of the given size, used for any photo or signature the tests hand
            // over.
            using (var bitmap = new SKBitmap(width, height))
            {
                bitmap.Erase(SKColors.SteelBlue);
                using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100)) return data.ToArray();
            }
        }

        static SyncManager Sync => ((App)Application.Current).CurrentSyncManaer;

        /// <summary>From the home page: the visit on the way started, and its start checklist sent with a photo.</summary>
        static void StartTheService(string photo)
        {
            Tap("ATENDIMENTO EM ANDAMENTO");
            Tap("INICIAR SERVIÇO");
            WaitFor("Confirma o início do serviço?");
            Host.Command("Sim");
            WaitFor("[ChecklistPage]");
            Tap("Sim", after: "O produto está no local da instalação?");
            Host.Command($"pick {Number("Selecione uma opção")} Lacrada");
            AddPhoto(photo);
            Tap("ENVIAR");
            WaitFor("FINALIZAR SERVIÇO");
        }

        /// <summary>On the visit's status page: "finish", its checklist answered with a photo, on to the review.</summary>
        static void FillTheFinishChecklist(string photo, Action more = null)
        {
            Tap("FINALIZAR SERVIÇO");
            WaitFor("Confirma o término do serviço?");
            Host.Command("Sim");
            WaitFor("[ChecklistPage]");
            Tap("Sim", after: "O produto foi testado?");
            Host.Command($"pick {Number("Selecione uma opção")} Reparo");
            Tap("Sim", after: "Cliente orientado sobre o uso?");
            more?.Invoke();
            AddPhoto(photo);
            Tap("IR PARA RESUMO");
            WaitFor("[ClientReviewView]");
        }

        static void LogIn(string cpf, string password, string greeting)
        {
            AppHost.StartFresh();
            // Waits on the page type rather than on screen text; on timeout, the current screen
            // becomes the failure message.
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => AppHost.Root is CheckCPFPage), Host.Screen());
            Host.Command($"type {Number("Entre seu CPF")} {cpf}");
            Tap("ENTRAR");
            WaitFor("[LoginPage]");
            Host.Command($"type {Number("EntryPassword")} {password}");
            Tap("ENTRAR");
            WaitFor(greeting);
        }

        static void AddPhoto(string name)
        {
            var file = Path.Combine(Directory.CreateTempSubdirectory("photo-").FullName, name);
            File.WriteAllBytes(file, Picture(40, 30));
            Environment.SetEnvironmentVariable("LORRERA_PHOTO", file);
            try { Tap("ADICIONAR FOTO"); }
            finally { Environment.SetEnvironmentVariable("LORRERA_PHOTO", null); }
            WaitFor("(AbsoluteLayout)");   // the photo's remove button
        }

        /// <summary>
        /// Null when there is no modal or the top modal is not a NavigationPage.
        /// </summary>
        static Page Top() => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is NavigationPage n ? n.CurrentPage : null;

        static void WaitForServer(string visita, Func<System.Text.Json.Nodes.JsonObject, bool> done) =>
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => done(AppHost.Backend.Visit(visita))), AppHost.Backend.Visit(visita).ToJsonString());

        static void WaitFor(string text) =>
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => Host.Screen().Contains(text)), $"no \"{text}\" on:\n{Host.Screen()}");

        static void Tap(string text, string after = null) => Host.Command("tap " + Number(text, after));

        /// <summary>The number of the first element on screen whose line holds <paramref name="text"/> (below the line <paramref name="after"/>).</summary>
        static string Number(string text, string after = null)
        {
            // Found on one rendering: a loading popup may cover the page between two of them.
            string line = null, screen = null;
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () =>
            {
                var lines = (screen = Host.Screen()).Split('\n');
                // The search starts at the line that equals after once trimmed. FindIndex gives -1
                // when no line matches, and Math.Max turns that into 0, so the whole screen is
                // searched.
                var from = after == null ? 0 : Array.FindIndex(lines, l => l.Trim() == after);
                // Only lines starting with [ are numbered elements; the first such line at or
                // below the start line that holds text wins.
                return (line = lines.Skip(Math.Max(from, 0)).FirstOrDefault(l => l.StartsWith("[") && l.Contains(text))) != null;
            }), $"no \"{text}\" on:\n{screen}");
            // Returns the number between the leading [ and the first ]: for the line "[7] ENVIAR"
            // it returns 7.
            return line.Substring(1, line.IndexOf(']') - 1);
        }
    }
}
