/*
 * Drives the checklist screen for a visit: it exposes the questionnaire, photos, optional video
 * and final remark to the page, and combines them into one submit command. Submitting first checks
 * the mandatory answers and that at least one photo exists. It then splits any recorded video and
 * queues the pieces for sync, and stores the remark on the attachment for the current status.
 * Finally it opens the client review page, opens the checklist-sending page, or closes the screen.
 * Analytics events mark when the checklist is opened and when it is finished, using the start time
 * set in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;
using Akavache;
using FFImageLoading.Forms;
using Newtonsoft.Json;
using PCLStorage;
using ReactiveUI;
using LORRERA.Custom_Elements.StopWatchControl;
using LORRERA.API;
using LORRERA.API.ResponseTypes;
using LORRERA.Services;
using LORRERA.Services.Responses;
using Xamarin.Forms;
using Xamvvm;
using SignaturePad.Forms;
using LORRERA.FirebaseAnalytics;

namespace LORRERA
{
    [DisableCacheAttribute]
    public class ChecklistViewModel : LORRERAPageModel, IVisitaCompletionHandlerSupport
    {
        System.Action _CompletionHandler;
        /// <summary>
        /// The submit command runs this handler on the CAS-review and direct-close paths, and hands
        /// it unchanged to the client review model on the client-review path.
        /// </summary>
        public System.Action CompletionHandler
        {
            get { return _CompletionHandler; }
            set { this.RaiseAndSetIfChanged(ref _CompletionHandler, value); }
        }
        VisitaPrestador _Visita;
        public VisitaPrestador Visita
        {
            get { return _Visita; }
            set { this.RaiseAndSetIfChanged(ref _Visita, value); }
        }
        ICommand _SubmitCommand;
        public ICommand SubmitCommand
        {
            get { return _SubmitCommand; }
            set { this.RaiseAndSetIfChanged(ref _SubmitCommand, value); }
        }
        ICommand _OpenVideoCommand;
        public ICommand OpenVideoCommand
        {
            get { return _OpenVideoCommand; }
            set { this.RaiseAndSetIfChanged(ref _OpenVideoCommand, value); }
        }
        Questionario _Questionario;
        public Questionario Questionario
        {
            get { return _Questionario; }
            set { this.RaiseAndSetIfChanged(ref _Questionario, value); }
        }
        ReactiveList<string> _Fotos;
        public ReactiveList<string> Fotos
        {
            get { return _Fotos; }
            set { this.RaiseAndSetIfChanged(ref _Fotos, value); }
        }
        bool _NeedsClientReview;
        public bool NeedsClientReview
        {
            get { return _NeedsClientReview; }
            set { this.RaiseAndSetIfChanged(ref _NeedsClientReview, value); }
        }
        bool _NeedCASReview;
        public bool NeedCASReview
        {
            get { return _NeedCASReview; }
            set { this.RaiseAndSetIfChanged(ref _NeedCASReview, value); }
        }
        /// <summary>
        /// Selects which entry of the visit's attachments receives the final remark; when null, the
        /// remark is not stored.
        /// </summary>
        StatusMobile? _Status;
        public StatusMobile? Status
        {
            get { return _Status; }
            set { this.RaiseAndSetIfChanged(ref _Status, value); }
        }
        string _PathVideo;
        public string PathVideo
        {
            get { return _PathVideo; }
            // Setting the video path also switches the button caption between opening the camera
            // and replacing the video.
            set
            {
                this.RaiseAndSetIfChanged(ref _PathVideo, value);
                this.LabelButton = string.IsNullOrEmpty(value) ? "Abrir a Câmera " : "Trocar vídeo ";
            }
        }
        string _LabelButton = "Abrir a Câmera ";
        public string LabelButton
        {
            get { return _LabelButton; }
            set { this.RaiseAndSetIfChanged(ref _LabelButton, value); }
        }
        string _TextConsideration;
        public string TextConsideration
        {
            get { return _TextConsideration; }
            set { this.RaiseAndSetIfChanged(ref _TextConsideration, value); }
        }

        /// <summary>
        /// Raised by submit when mandatory answers or photos are missing, and submit awaits its
        /// handling before returning.
        /// </summary>
        public Interaction<Unit, Unit> IncompleteFormInteraction { get; }

        public ChecklistViewModel()
        {
            // Start time for the "tempo" value logged when the checklist is completed.
            startedAt = DateTime.Now;

            this.PageTitle = "Em atendimento";
            this.PageTitleVisible = true;
            this.TabBarVisible = false;
            this.QuickBarVisible = true;
            this.HasBackButton = false;
            this.HasMenuButton = false;
            // Logs the opening event once for each distinct non-null visit that is assigned.
            this.WhenAnyValue(x => x.Visita).DistinctUntilChanged().Where(x => x != null).Subscribe(x => AnalyticsService.GetService().LogEvent("checklist_preencher", new Dictionary<string, string>{
                { "chamado", x.ID_CHAMADO },
                { "status", x.ID_STATUS_MOBILE.ToString() }
            }));

            // Emits whether the current photo list has any items, updates on every count change,
            // and starts from false before a list exists.
            IObservable<bool> hasPhoto = this.WhenAnyValue(x => x.Fotos)
                                              .Where(x => x != null)
                                              .SelectMany(f => f.CountChanged.Do(x => { 
                                              }))
                                              .Select(x => x > 0)
                                              .StartWith(false);
            
            // Reads the count when a list is assigned, which covers a list that already holds
            // photos and so raises no count change.
            IObservable<bool> secondCondition = this.WhenAnyValue(x => x.Fotos)
                                                     .Select(x => x != null && x.Count > 0);
            
            // Submit is enabled when either stream reports at least one photo. CombineLatest waits
            // for both streams, which StartWith and the immediate first value of WhenAnyValue
            // supply.
            var canTakePicture  = hasPhoto.CombineLatest(secondCondition, (a, b) => a || b);

            OpenVideoCommand = ReactiveCommand.Create(() =>
            {
                // Relies on the current page being a ChecklistPage. The current path is passed in,
                // and the camera callback stores the newly recorded path.
                var popup = (ChecklistPage)this.GetCurrentPage();
                popup.OpenCamera(path => { PathVideo = path;}, PathVideo);
            });

            SubmitCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                var stopWatch = XamvvmIoC.Resolve<IStopWatch>();
                // If IsFormOk fails or there are no photos, submission stops before anything is
                // saved or any navigation happens.
                if (!IsFormOk(Questionario) || Fotos.Count == 0){
                    await IncompleteFormInteraction.Handle(Unit.Default);
                    return;
                }

                if (!string.IsNullOrEmpty(PathVideo)){
                    await ShowLoadingModal(async () => {
                        //AND SAVE FILES LOCALLY
                        var fileService = DependencyService.Get<IFileService>();
                        // The pieces go to a Contents folder under the sync root, which is created
                        // on first use and reused afterwards.
                        var IFolder = await (await CurrentSyncManager.GetRootFolder()).CreateFolderAsync("Contents", CreationCollisionOption.OpenIfExists);
                        // Each returned piece is queued separately for upload against the visit's
                        // id.
                        var path = await fileService.SplitFile(1, PathVideo, IFolder.Path);

                        //TO SYNC
                        foreach (var file in path)
                            await CurrentSyncManager.CacheRequestVideo(file, Visita.ID_VISITA_TAKI);
                    });
                }


                if (!string.IsNullOrEmpty(TextConsideration))
                {
                    if(Status.HasValue)
                    {
                        Visita.Anexos[Status.Value].ConsideracaoFinal = TextConsideration;
                    }
                }

                if (NeedsClientReview){
                    await ShowLoadingModal(async () =>
                    {
                        await this.Push<ClientReviewPageModel>(vm =>
                        {
                            // Gathers every photo from all attachments into carousel images; a
                            // null anywhere in the visit, attachments or values chain gives an
                            // empty list.
                            var allFotos = Visita?.Anexos?.Values?.SelectMany(anexo => anexo.Fotos.Select(foto => new Custom_Elements.CarouselImage(){ImageUri = foto}));
                            if (allFotos == null) allFotos = new List<Custom_Elements.CarouselImage>();
                            var photos = allFotos;
                            vm.Visita = Visita;
                            vm.Questionario = Questionario;
                            vm.CompletionHandler = CompletionHandler;

                            vm.Fotos = photos.ToList();
                        });
                    });
                }
                else if (NeedCASReview){
                    // On the CAS path, the completion handler runs before the send page opens.
                    CompletionHandler?.Invoke();

                    await ShowLoadingModal(async () =>
                    {
                        await this.Push<SendChecklistPageModel>(vm => vm.Visita = Visita);
                    });
                }
                else{
                    CompletionHandler?.Invoke();

                    // Elapsed seconds are rounded to the nearest whole number, so 90.6 s logs 91;
                    // Math.Abs keeps the value positive if the clock moved backwards.
                    var visitTimeInSeconds = (long)Math.Round(Math.Abs((DateTime.Now - startedAt).TotalSeconds));
                    AnalyticsService.GetService().LogEvent("checklist_preenchido", new Dictionary<string, string>{
                        { "chamado", this.Visita.ID_CHAMADO },
                        { "status", this.Visita.ID_STATUS_MOBILE.ToString() },
                        { "tempo", visitTimeInSeconds.ToString() }
                    });

                    // Stops the stopwatch only if it is running, then leaves the page.
                    if(stopWatch.IsRunning()) stopWatch.Stop();
                    await Pop();
                }
            }, canTakePicture);

            // Assigning this after the command is built works because the command reads it only
            // when it executes.
            IncompleteFormInteraction = new Interaction<Unit, Unit>();
        }
        /// <summary>
        /// Returns false for a missing or empty question list. Otherwise every mandatory question
        /// needs an answer with non-empty text, and optional questions are ignored. For example,
        /// two mandatory questions, one answered "x" and one with no answer object, give false.
        /// </summary>
        bool IsFormOk(Questionario questoes)
        {
            if (questoes?.LISTA_PERGUNTA == null || questoes.LISTA_PERGUNTA.Count == 0)
            {
                return false;
            }

            bool result = true;
            foreach (var question in questoes.LISTA_PERGUNTA)
            {
                if (question.FL_OBRIGATORIO == 1)
                {
                    if (question.ANSWER == null)
                    {
                        result = false;
                        continue;
                    }
                    else
                    {
                        result = result && !string.IsNullOrEmpty(question.ANSWER.DS_RESPOSTA);
                    }
                }
            }

            return result;
        }
        DateTime startedAt;
    }
}
