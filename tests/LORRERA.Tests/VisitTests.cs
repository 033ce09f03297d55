/*
 * Runs a technician's visit flows against the backend's visit store. Each test first sets visit
 * statuses on the server with OnServer, then logs in, opens the visit and taps through it. It
 * checks both the screen and the server's copy of the visit. Page reaches the UpdateStatusPage
 * model on the modal stack, so a step can run its command or read its fields directly on the UI
 * thread. Number here retries inside Host.Pump until a matching element renders, so taps made
 * while popups come and go still find their target. Photos are written as PNG files and handed to
 * the picker through LORRERA_PHOTO for the length of one action.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Android.Terminal;
using LORRERA.API;
using LORRERA.Custom_Elements.StopWatchControl;
using LORRERA.Models;
using LORRERA.Services;
using SkiaSharp;
using Xamarin.Forms;
using Xamvvm;
using Xunit;

namespace LORRERA.Tests
{
    /// <summary>
    /// A visit on site: its status, its tasks and its materials, on Carla's visits of today: 5006 (on
    /// the way), 5131 and 5132 (service started, with tasks), 5133 (distributed), 5134 (distributed, corporate
    /// client 156) and 5135. Each test first puts these visits in the statuses it starts from, since the visit
    /// in progress is the first of them on the way, waiting or started.
    /// </summary>
    [Collection(AppHost.Collection)]
    public class VisitTests
    {
        [Fact]
        public void TheVisitOnTheWayWaitsForTheClient_WhoArrives_TheServiceStartsDatedNow_AndCanFinishOnceItsChecklistIsSent()
        {
            OnServer(("5006", StatusMobile.A_CAMINHO));
            LogIn();
            Tap("ATENDIMENTO EM ANDAMENTO");
            WaitFor("20006");
            Assert.Contains("button Ver (1)", Host.Screen());   // the client's scheduling photos, online

            // Running the status command directly with a finished status skips the screen's
            // buttons. The app must refuse the change, and the server must keep the on-the-way
            // status.
            Host.Invoke(() => Page().SetStatusCommand.Execute("servico-finalizado"));
            WaitFor("Essa alteração de status é inválida!");
            Host.Command("OK");
            Assert.Equal(StatusMobile.A_CAMINHO, Status("5006"));

            // Choosing the waiting time starts the stopwatch and sends the waiting-at-client
            // status to the server.
            Tap("NÃO POSSO COMEÇAR");
            Tap("TEMPO DE ESPERA");
            WaitFor("O CLIENTE CHEGOU");
            Assert.Contains("Tempo de Espera", Host.Screen());
            Assert.True(Host.Invoke(() => XamvvmIoC.Resolve<IStopWatch>().IsRunning()));
            WaitForServer("5006", StatusMobile.EM_ESPERA_NO_CLIENTE);

            // Arrival followed by start stops the stopwatch and opens the start checklist. From
            // this point the page allows task and material editing.
            Tap("O CLIENTE CHEGOU");
            Tap("INICIAR SERVIÇO");
            WaitFor("Confira o local antes de iniciar o serviço.");   // the start's checklist
            Assert.False(Host.Invoke(() => XamvvmIoC.Resolve<IStopWatch>().IsRunning()));
            Assert.True(Host.Invoke(() => Page().EditableTask));   // tasks and materials open once started

            // Each answer is found below its own question. "pick" chooses an option in the
            // dropdown by its text. The added photo has to render as an AbsoluteLayout before
            // sending.
            Tap("Sim", after: "O produto está no local da instalação?");
            Host.Command($"pick {Number("Selecione uma opção")} Lacrada");
            WithPhoto(Photo("local-5006.png"), () => Tap("ADICIONAR FOTO"));
            WaitFor("(AbsoluteLayout)");
            Tap("ENVIAR");
            WaitForServer("5006", StatusMobile.SERVICO_INICIADO);
            // The status date the server stored must fall within the last five minutes.
            Assert.True(DateTime.Parse((string)AppHost.Backend.Visit("5006")["DATA_STATUS_MOBILE"]) > DateTime.Now.AddMinutes(-5));
            Tap("FINALIZAR SERVIÇO");
            WaitFor("Confirma o término do serviço?");
        }

        [Fact]
        public void GoingOnTheWay_TakesTheArrivalEstimateFromThePosition()
        {
            // Every other visit is finished, so the distributed visit 5133 is the one opened.
            // Going on the way sends the status with an arrival estimate, and the page's Minutes
            // must then be above zero.
            OnServer(("5006", StatusMobile.SERVICO_FINALIZADO), ("5131", StatusMobile.SERVICO_FINALIZADO), ("5132", StatusMobile.SERVICO_FINALIZADO),
                ("5134", StatusMobile.SERVICO_FINALIZADO), ("5135", StatusMobile.SERVICO_FINALIZADO), ("5133", StatusMobile.DISTRIBUIDO));
            LogIn();
            Tap("CHAMADOS");
            Tap("MAIS DETALHES", after: "20133");

            Tap("A CAMINHO");
            WaitForServer("5133", StatusMobile.A_CAMINHO);
            WaitFor("NÃO POSSO COMEÇAR");   // the estimate went with the status, so the page moved on
            Assert.True(Host.Invoke(() => Page().Minutes) > 0);
        }

        [Fact]
        public void ARefusedChangeLeavesNoVisitInProgress()
        {
            // Visit 5134 is refused a jump to finished. After backing out, 5133 can still go on
            // the way, which shows the refused change left no visit in progress to block it.
            OnServer(("5006", StatusMobile.SERVICO_FINALIZADO), ("5131", StatusMobile.SERVICO_FINALIZADO), ("5132", StatusMobile.SERVICO_FINALIZADO),
                ("5135", StatusMobile.SERVICO_FINALIZADO), ("5133", StatusMobile.DISTRIBUIDO), ("5134", StatusMobile.DISTRIBUIDO));
            LogIn();
            Tap("CHAMADOS");
            Tap("MAIS DETALHES", after: "20134");
            Host.Invoke(() => Page().SetStatusCommand.Execute("servico-finalizado"));
            WaitFor("Essa alteração de status é inválida!");
            Host.Command("OK");
            Host.Command("back");

            Tap("MAIS DETALHES", after: "20133");
            Tap("A CAMINHO");
            WaitForServer("5133", StatusMobile.A_CAMINHO);
        }

        [Fact]
        public void TheClientThatAsksForIt_GetsTheTechniciansPhotoOnTheWay()
        {
            // A path with no file behind it makes the picker return nothing. The app then asks for
            // the technician's photo, and the server keeps the distributed status.
            OnServer(("5006", StatusMobile.SERVICO_FINALIZADO), ("5131", StatusMobile.SERVICO_FINALIZADO), ("5132", StatusMobile.SERVICO_FINALIZADO),
                ("5133", StatusMobile.SERVICO_FINALIZADO), ("5135", StatusMobile.SERVICO_FINALIZADO), ("5134", StatusMobile.DISTRIBUIDO));
            LogIn();
            Tap("CHAMADOS");
            Tap("MAIS DETALHES", after: "20134");

            WithPhoto(Path.Combine(Path.GetTempPath(), "no-such-photo.png"), () => Tap("A CAMINHO"));
            WaitFor("Necessário foto do prestador!");
            Host.Command("OK");
            Assert.Equal(StatusMobile.DISTRIBUIDO, Status("5134"));

            var photo = Photo("prestador-5134.png");
            WithPhoto(photo, () => Tap("A CAMINHO"));
            WaitForServer("5134", StatusMobile.A_CAMINHO);
            // The photo the server stored must match, byte for byte, the PNG file the picker
            // returned.
            Assert.Equal(File.ReadAllBytes(photo), AppHost.Backend.File("visita/5134/prestador.jpg")?.Bytes);
        }

        [Fact]
        public void AClientWhoDoesNotComeInFifteenMinutes_MakesTheVisitLost()
        {
            // The waiting start is cached 16 minutes in the past on a fresh data folder.
            // LogIn(fresh: false) keeps that folder, so the wait is already past fifteen minutes
            // when the visit opens.
            OnServer(("5006", StatusMobile.EM_ESPERA_NO_CLIENTE));
            AppHost.StartFresh();
            Host.Invoke(() => CacheManager.CacheDataInicioTempEspera(new VisitaTempoEspera { IdVisitaLorreRa = "5006", DataInicioTempEspera = DateTime.Now.AddMinutes(-16) }));
            LogIn(fresh: false);
            Tap("ATENDIMENTO EM ANDAMENTO");

            // The lost-visit path shows its own checklist, and the page's visit carries the
            // recipient-absent status.
            Tap("NÃO APARECEU");
            Tap("VISITA PERDIDA");
            WaitFor("Registre a fachada do imóvel nas fotos.");   // the lost visit's checklist
            Assert.Equal(StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE, Host.Invoke(() => Page().Visita.ID_STATUS_MOBILE));
        }

        [Fact]
        public void ATaskIsAddedAndDoneWithThePhotoItsTypeAsksFor_AndAnotherRemoved()
        {
            // With 5006 finished, 5131 becomes the visit in progress, and it already has tasks
            // open for editing.
            OnServer(("5006", StatusMobile.SERVICO_FINALIZADO), ("5131", StatusMobile.SERVICO_INICIADO));
            LogIn();
            Tap("ATENDIMENTO EM ANDAMENTO");
            WaitFor("20131");

            // The photo is taken, enlarged and removed. The server's file list for task type 1
            // must be empty before the photo is taken again and the task is closed as done.
            AddTask("Instalação de suporte");
            Tap("tap: Instalação de suporte");
            WaitFor("EDITAR TAREFA");
            var photo = Photo("suporte-5131.png");
            WithPhoto(photo, () => { Tap("tap: Câmera"); Tap("Continuar"); });
            WaitFor("Clique na foto para ampliar");
            Tap("row: (http");                     // the photo, enlarged
            Tap("Remover");
            WaitFor("Nenhuma foto cadastrada");
            Assert.Empty(TaskOnServer("5131", 1).Arquivos);
            WithPhoto(photo, () => { Tap("tap: Câmera"); Tap("Continuar"); });
            WaitFor("Clique na foto para ampliar");
            Tap("Executado");
            Tap("Finalizar");
            WaitFor("[UpdateStatusPage]");
            // Executed gives the task status 2 on the server, with exactly one photo whose
            // orientation field is 11.
            Assert.Equal(2, (int)TaskOnServer("5131", 1).Tarefa["ID_TAREFA_STATUS"]);
            Assert.Single(TaskOnServer("5131", 1).Arquivos, a => (int)a["ID_TAREFA_IMAGENS_ORIENTACAO"] == 11);

            // A second task, of type 3, is removed after confirmation. The server is polled for up
            // to 20 seconds, and on failure the message dumps the stored visit.
            AddTask("Limpeza e higienização");
            Tap("tap: Limpeza e higienização");
            Tap("Remover");
            WaitFor("Deseja realmente remover?");
            Host.Command("Sim");
            Assert.True(Host.Pump(TimeSpan.FromSeconds(20), () => TaskOnServer("5131", 3).Tarefa == null), AppHost.Backend.Visit("5131").ToJsonString());
            Assert.DoesNotContain(Host.Invoke(() => Page().Visita.LISTA_TAREFAS.ToList()), t => t.ID_TIPO_TAREFA == 3);
        }

        [Fact]
        public void FinishingAVisitWithTasks_AsksWhetherTheyAreDone_ThenItsChecklistFollows()
        {
            // Finishing a visit that has tasks first asks whether they are done. Answering yes
            // leads to the finish confirmation and then to its checklist.
            OnServer(("5006", StatusMobile.SERVICO_FINALIZADO), ("5131", StatusMobile.SERVICO_FINALIZADO), ("5132", StatusMobile.SERVICO_INICIADO));
            LogIn();
            Tap("ATENDIMENTO EM ANDAMENTO");
            WaitFor("20132");
            AddTask("Limpeza e higienização");
            Tap("tap: Limpeza e higienização");
            Tap("Executado");
            Tap("Finalizar");

            Tap("FINALIZAR SERVIÇO");
            WaitFor("Você finalizou as tarefas");
            Tap("button Sim");
            WaitFor("Confirma o término do serviço?");
            Host.Command("Sim");
            WaitFor("O produto foi testado?");   // the finish's checklist
        }

        [Fact]
        public void AMaterialIsAdded_ItsQuantityChanged_AndRemoved()
        {
            OnServer(("5006", StatusMobile.SERVICO_FINALIZADO), ("5131", StatusMobile.SERVICO_FINALIZADO), ("5132", StatusMobile.SERVICO_INICIADO));
            LogIn();
            Tap("ATENDIMENTO EM ANDAMENTO");
            WaitFor("20132");

            // Two (+) taps below the copper-tube row give quantity 2. The list row shows it as
            // "02", and the server stores it under material 2.
            Tap("Adicionar", after: "Material");
            WaitFor("Adição de Materiais");
            Tap("button (+)", after: "Tubo de cobre");
            Tap("button (+)", after: "Tubo de cobre");
            Tap("button Adicionar");
            WaitFor("row: Tubo de cobre 1/4 (m) | 02");
            Assert.Equal(2, (int)Material("5132", 2)["QUANTIDADE"]);

            // The edit page adds one more. The new quantity, 3, shows in the row and is stored on
            // the server.
            Tap("tap: Tubo de cobre");
            WaitFor("EDITAR MATERIAL");
            Tap("button (+)");
            Tap("Salvar");
            WaitFor("row: Tubo de cobre 1/4 (m) | 03");
            Assert.Equal(3, (int)Material("5132", 2)["QUANTIDADE"]);

            Tap("tap: Tubo de cobre");
            // Tapping the bin beside the quantity and saving asks for confirmation. Once
            // confirmed, the list is empty and the server no longer lists material 2.
            Tap("tap: (Label)", after: "Qtde");   // the bin
            Tap("Salvar");
            WaitFor("Deseja realmente remover?");
            Host.Command("Sim");
            WaitFor("Nenhum material cadastrado");
            Assert.Null(Material("5132", 2));
        }

        // ---- the visits on the server

        /// <summary>Puts Carla's visits in these statuses on the server, as the backend would have them.</summary>
        static void OnServer(params (string Visita, StatusMobile Status)[] visitas)
        {
            // Each status goes through the backend's own status handler, with the API base address
            // stripped of its trailing slash, and the call must report success.
            foreach (var (visita, status) in visitas)
                Assert.True(AppHost.Backend.Handle("ATUALIZA_STATUS_VISITA", new JsonObject
                {
                    ["VISITA_PRESTADOR_DTO"] = new JsonObject { ["ID_VISITA_TAKI"] = visita, ["ID_STATUS_MOBILE"] = (int)status }
                }, AppHost.Api.TrimEnd('/')).Ok);
        }

        /// <summary>
        /// The stored status is a JSON number: it is read as int, then cast to the enum.
        /// </summary>
        static StatusMobile Status(string visita) => (StatusMobile)(int)AppHost.Backend.Visit(visita)["ID_STATUS_MOBILE"];

        /// <summary>
        /// Polls the server's status for up to 30 seconds. The failure message names the visit and
        /// the status it actually has.
        /// </summary>
        static void WaitForServer(string visita, StatusMobile status) =>
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => Status(visita) == status), $"{visita}: {Status(visita)}");

        /// <summary>The visit's task of a type on the server (null when there is none), and the photos kept for it.</summary>
        static (JsonObject Tarefa, JsonObject[] Arquivos) TaskOnServer(string visita, int tipo)
        {
            // The task is the first of that type in the visit's list, and its photos are the file
            // entries whose task id equals its own. When there is no task, the Where test is false
            // for every entry, so the array is empty.
            var v = AppHost.Backend.Visit(visita);
            var tarefa = v["LISTA_TAREFAS"].AsArray().OfType<JsonObject>().FirstOrDefault(t => (int)t["ID_TIPO_TAREFA"] == tipo);
            return (tarefa, v["LISTA_VISITA_TAKI_TAREFA_ARQUIVOS"].AsArray().OfType<JsonObject>()
                .Where(a => tarefa != null && (int?)a["ID_VISITA_TAKI_TAREFA"] == (int)tarefa["ID_VISITA_TAKI_TAREFA"]).ToArray());
        }

        /// <summary>
        /// Gives null when no material with that id is listed.
        /// </summary>
        static JsonObject Material(string visita, int material) =>
            AppHost.Backend.Visit(visita)["LISTA_MATERIAIS"].AsArray().OfType<JsonObject>().FirstOrDefault(m => (int)m["ID_MATERIAL"] == material);

        // ---- the technician's hands

        static void LogIn(bool fresh = true)
        {
            // With fresh false, the data folder the test already prepared is kept, and only the
            // CPF page is awaited.
            if (fresh) AppHost.StartFresh();
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => AppHost.Root is CheckCPFPage), Host.Screen());
            // CPF and password go in through raw host commands; the login is complete once the
            // greeting shows.
            Host.Command($"type {Number("Entre seu CPF")} 93541134780");
            Tap("ENTRAR");
            WaitFor("[LoginPage]");
            Host.Command($"type {Number("EntryPassword")} tec123");
            Tap("ENTRAR");
            WaitFor("Olá, Carla!");
        }

        /// <summary>The status page on screen, under any popup or dialog.</summary>
        static UpdateStatusPageModel Page() =>
            Application.Current.MainPage.Navigation.ModalStack.OfType<NavigationPage>().Select(n => n.RootPage).OfType<UpdateStatusPage>().Last().ViewModel;

        static void AddTask(string tipo)
        {
            // Adds one task of the given type: a single (+) below its row, then Adicionar, and the
            // new list row must show quantity 01.
            Tap("Adicionar");
            WaitFor("Adição de Tarefas");
            Tap("button (+)", after: tipo);
            Tap("button Adicionar");
            WaitFor($"row: {tipo} | 01");
        }

        static string Photo(string name)
        {
            // A one-colour 40 by 30 PNG, written in its own new temp folder so the same name can
            // be reused across tests.
            var file = Path.Combine(Directory.CreateTempSubdirectory("photo-").FullName, name);
            using (var bitmap = new SKBitmap(40, 30))
            {
                bitmap.Erase(SKColors.Peru);
                using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100)) File.WriteAllBytes(file, data.ToArray());
            }
            return file;
        }

        /// <summary>The photo picker answers with this file while <paramref name="pick"/> runs.</summary>
        static void WithPhoto(string file, Action pick)
        {
            // The variable is cleared in finally, so pickers opened after pick get no file.
            Environment.SetEnvironmentVariable("LORRERA_PHOTO", file);
            try { pick(); }
            finally { Environment.SetEnvironmentVariable("LORRERA_PHOTO", null); }
        }

        /// <summary>Waits for a text on screen; "a|b" waits for either.</summary>
        static void WaitFor(string text) =>
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () => text.Split('|').Any(Host.Screen().Contains)), $"no \"{text}\" on:\n{Host.Screen()}");

        static void Tap(string text, string after = null) => Host.Command("tap " + Number(text, after));

        /// <summary>The number of the first element on screen whose line holds <paramref name="text"/> (below the first line holding <paramref name="after"/>).</summary>
        static string Number(string text, string after = null)
        {
            // Found on one rendering: a loading popup may cover the page between two of them.
            string line = null, screen = null;
            Assert.True(Host.Pump(TimeSpan.FromSeconds(30), () =>
            {
                var lines = (screen = Host.Screen()).Split('\n');
                var from = after == null ? 0 : Array.FindIndex(lines, l => l.Trim() == after);
                // If no line equals after once trimmed, the first line containing it is used
                // instead. If neither is found, the search starts at the top of the screen.
                if (after != null && from < 0) from = Array.FindIndex(lines, l => l.Contains(after));
                return (line = lines.Skip(Math.Max(from, 0)).FirstOrDefault(l => l.TrimStart().StartsWith("[") && l.Contains(text))) != null;
            }), $"no \"{text}\" on:\n{screen}");
            line = line.TrimStart();
            // Lines are trimmed at the start because elements may be indented: "  [12] tap:
            // Câmera" gives "12".
            return line.Substring(1, line.IndexOf(']') - 1);
        }
    }
}
