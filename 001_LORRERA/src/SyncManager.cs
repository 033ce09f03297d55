/*
 * Queues outgoing requests locally and replays them to the server later. CacheRequest and
 * CacheRequestScheduleConfirm write the request text to a file under CachedRequests/Contents and
 * save a pending RequestCached row in a lazily created SQLite-backed database, while
 * CacheRequestVideo saves only a row pointing at a file the caller already placed. ReplayRequests
 * and ForceSync walk pending rows type by type in a fixed order, upload them through the app's
 * WebService, mark successes completed, then delete the files of completed rows and refresh
 * TotalToUpload. Both runs share the IsUploadingData flag, so a run started while another is in
 * progress returns early.
 */
using Flurl.Http;
using PCLStorage;
using Plugin.Connectivity;
using Plugin.ExternalMaps;
using Plugin.ExternalMaps.Abstractions;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using ReactiveUI;
using ReactiveUI.XamForms;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using LORRERA.Services;
using Xamarin.Forms;

namespace LORRERA
{
    public class SyncManager : ReactiveObject
    {
        /// <summary>
        /// Set only by ForceSync and cleared by both runs on exit; ReplayRequests also checks it
        /// per item before sending.
        /// </summary>
        bool isSyncRunning;
        /// <summary>
        /// Each read casts Application.Current to App, so the service comes from whatever App
        /// instance is currently running.
        /// </summary>
        LORRERA.Services.WebService Service => (Application.Current as App).Service;

        bool _firstLoad = false;
        bool _IsUploadingData;
        /// <summary>
        /// Guard shared by ReplayRequests and ForceSync: each returns early when it is already
        /// true, sets it before its try block and clears it in its finally block.
        /// </summary>
        public bool IsUploadingData { get => _IsUploadingData; set => this.RaiseAndSetIfChanged(ref _IsUploadingData, value); }

        int _TotalToUpload;
        /// <summary>
        /// Number of pending rows, refreshed by TotalItemToUpload after each cache call and at the
        /// end of every sync run; change notifications let bound views update.
        /// </summary>
        public int TotalToUpload
        {
            get => _TotalToUpload;
            set => this.RaiseAndSetIfChanged(ref _TotalToUpload, value);
        }

        /// <summary>
        /// Static, so every SyncManager instance shares the same database connection.
        /// </summary>
        static RequestCachedDatabase database;

        private SyncManager()
        {
            Log("Initializing");
        }
        public static RequestCachedDatabase Database
        {
            get
            {
                // Created on first access at RequestCachedSQLite.db3 inside the local storage
                // folder and reused for all later calls.
                if (database == null)
                {
                    database = new RequestCachedDatabase(System.IO.Path.Combine(FileSystem.Current.LocalStorage.Path, "RequestCachedSQLite.db3"));
                }
                return database;
            }
        }

        /// <summary>
        /// Factory that simply calls the private constructor; it has no awaited work.
        /// </summary>
        public static async Task<SyncManager> CreateSyncManager()
        {
            return new SyncManager();
        }

        static void Log(string text)
        {
            Logger.I("SYNCMANAGER", text);
        }

        /// <summary>
        /// Background replay: returns false without doing anything when an upload is already in
        /// progress, otherwise true after one pass over all types. Failures are only logged, and a
        /// failed item stays pending for the next run.
        /// </summary>
        internal async Task<bool> ReplayRequests()
        {
            Log("Replay Requests Start");
            if (IsUploadingData)
            {
                Log("Aborting, already uploading files");
                return false;
            }
            // Set before the try so the finally block always clears it, even if a database call
            // throws.
            IsUploadingData = true;
            try
            {
                // The array fixes the send order: status updates, tasks, schedule confirmations,
                // documents, photos, then videos.
                CacheRequestType[] allTypes = { CacheRequestType.StatusUpdate, CacheRequestType.Tasks, CacheRequestType.ScheduleConfirm, CacheRequestType.Document, CacheRequestType.Photo, CacheRequestType.Video };
                foreach (var type in allTypes)
                {
                    // Only rows not yet completed are fetched; a null or empty list moves straight
                    // on to the next type.
                    var items = await Database.GetItemsNotCompletedByTypeAsync(type);
                    if (items is null || items.Count == 0)
                        continue;
                    foreach (RequestCached request in items)
                    {
                        // Connectivity is rechecked for each item, so dropping offline mid-run
                        // skips the remaining items without ending the loop.
                        if (!request.Completed && !isSyncRunning && Service.CurrentConnectionState != ConnectionState.Offline)
                        {
                            // With the WiFi-only setting on, photo items wait unless the
                            // connection is WiFi; other types still go out on any connection that
                            // is not offline.
                            if (Settings.UploadPhotosOnlyOnWiFi && Service.CurrentConnectionState != ConnectionState.WiFi && type == CacheRequestType.Photo)
                            {
                                continue;
                            }
                            try
                            {
                                // Videos are uploaded from the stored file handle; a result that
                                // is not Completed leaves the row pending.
                                if (request.Type == CacheRequestType.Video)
                                {
                                    var file = await LoadFileStream(request.File);
                                    var result = await Service.UploadVideo(request.File, file, request.VisitaID);
                                    if (result.State == RequestResultState.Completed)
                                    {
                                        request.Completed = true;
                                        await Database.SaveItemAsync(request);
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    // An empty body cannot be replayed, so the row is marked
                                    // completed to stop retries, and its file is removed by the
                                    // cleanup in the finally block.
                                    string json = await LoadFile(request.File);
                                    if (string.IsNullOrEmpty(json))
                                    {
                                        Log("Invalid request");
                                        request.Completed = true;
                                        await Database.SaveItemAsync(request);
                                        continue;
                                    }
                                    Log("Replaying request");
                                    if (json.Length > 1024)
                                    {
                                        json.Substring(0, 1024);
                                    }
                                    var result = await Service.ReplayRequest<BasicResponse>(json, RequestConfig.OnlyOnline);
                                    // Only a Completed state marks the row; any other state leaves
                                    // it pending for the next run.
                                    if ((result).State == RequestResultState.Completed)
                                    {
                                        request.Completed = true;
                                        await Database.SaveItemAsync(request);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Log("Exception while replaying request (the sync will continue)\n" + e.Message + "\n" + e.StackTrace);
                            }
                        }
                    }
                    // After the video items of a pass, CleanVideoRequests finalises completed
                    // uploads and deletes their files.
                    if (type == CacheRequestType.Video)
                    {
                        await CleanVideoRequests();
                    }
                }
            }
            finally
            {
                // Flags are cleared before cleanup so a failure in the cleanup calls cannot leave
                // later runs blocked; then completed files are removed and the pending count
                // republished.
                IsUploadingData = false;
                isSyncRunning = false;
                await CleanAllRequest();
                await TotalItemToUpload();
            }
            return true;

        }

        /// <summary>
        /// User-triggered run that writes a timestamped progress log to the app's Data.SyncLog and
        /// counts successes and failures. Unlike ReplayRequests it ignores the WiFi-only photo
        /// setting and logs every server response; it returns early if a sync or upload is already
        /// running.
        /// </summary>
        public async Task ForceSync()
        {
            if (isSyncRunning)
            {
                AppendSyncLog("Uma sincronização já está rodando.");
                return;
            }
            if (IsUploadingData)
            {
                Log("Aborting, already uploading files");
                return;
            }
            IsUploadingData = true;
            isSyncRunning = true;
            AppendSyncLog("Sincronização iniciada.");
            int completedRequests = 0;
            int failedRequests = 0;
            try
            {
                CacheRequestType[] allTypes = { CacheRequestType.StatusUpdate, CacheRequestType.Tasks, CacheRequestType.ScheduleConfirm, CacheRequestType.Document, CacheRequestType.Photo, CacheRequestType.Video };
                foreach (var type in allTypes)
                {
                    var listaRequests = await Database.GetItemsNotCompletedByTypeAsync(type);
                    foreach (RequestCached request in listaRequests)
                    {
                        if (!request.Completed)
                        {
                            AppendSyncLog($"Enviando {type} - {request.File}");
                            // Offline is checked per item, so each remaining item logs a cancel
                            // message and is skipped without counting as a failure.
                            if (Service.CurrentConnectionState == ConnectionState.Offline)
                            {
                                AppendSyncLog("Conexão offline, cancelando envio.");
                                continue;
                            }
                            try
                            {
                                if (request.Type == CacheRequestType.Video)
                                {
                                    var file = await LoadFileStream(request.File);
                                    var result = await Service.UploadVideo(request.File, file, request.VisitaID);
                                    if (result.State == RequestResultState.Completed)
                                    {
                                        request.Completed = true;
                                        completedRequests++;
                                        AppendSyncLog($"Requisição foi completada, marcando item como enviado.");
                                        await Database.SaveItemAsync(request);
                                    }
                                    else
                                    {
                                        failedRequests++;
                                        AppendSyncLog($"Requisição teve algum problema, será tentada novamente mais tarde.");
                                        continue;
                                    }
                                }
                                else
                                {
                                    string json = await LoadFile(request.File);
                                    if (string.IsNullOrEmpty(json))
                                    {
                                        Log("Invalid request");
                                        request.Completed = true;
                                        await Database.SaveItemAsync(request);
                                        continue;
                                    }
                                    // Size is the character count divided by 1024 with two
                                    // decimals, e.g. a 3584-character body logs 3.50Kb.
                                    AppendSyncLog($"=> Enviando {json.Length / 1024d:F2}Kb…");
                                    var result = await Service.ReplayRequest<BasicResponse>(json, RequestConfig.OnlyOnline);

                                    // Response fields are logged before the state is checked; if
                                    // Result is null these reads throw and the catch below counts
                                    // the item as failed.
                                    AppendSyncLog($"<= TransactionCode : {result.Result.TransactionCode}");
                                    AppendSyncLog($"<= MessageCode : {result.Result.MessageCode}");
                                    AppendSyncLog($"<= Message : {result.Result.Message}");
                                    if (result.State == RequestResultState.Completed)
                                    {
                                        completedRequests++;
                                        AppendSyncLog($"Requisição foi completada, marcando item como enviado.");
                                        request.Completed = true;
                                        await Database.SaveItemAsync(request);
                                    }
                                    else
                                    {
                                        failedRequests++;
                                        AppendSyncLog($"Requisição teve algum problema, será tentada novamente mais tarde.");
                                        continue;
                                    }
                                }

                            }
                            catch (Exception e)
                            {
                                // Any exception counts as a failure and leaves the item pending;
                                // the loop carries on with the next item.
                                failedRequests++;
                                AppendSyncLog($"Ocorreu um erro no envio de {request.File}");
                                AppendSyncLog(e.Message);
                                Log(e.StackTrace);
                                AppendSyncLog("");
                                continue;
                            }
                        }
                    }
                    if (type == CacheRequestType.Video)
                    {
                        await CleanVideoRequests();
                    }
                }
            }
            finally
            {
                IsUploadingData = false;
                isSyncRunning = false;
                await CleanAllRequest();
                await TotalItemToUpload();
            }
            // The summary is reached only when no exception escaped the try; the last line copies
            // the whole SyncLog to the logger.
            AppendSyncLog("");
            AppendSyncLog($"Sincronização encerrada. Itens enviados com sucesso : {completedRequests}. Itens que houveram falha : {failedRequests}");
            AppendSyncLog("");
            Log((Application.Current as App)?.Data.SyncLog ?? "No log");
        }

        /// <summary>
        /// Completed video rows come back in groups, each entry's Value holding a list of rows. The
        /// first row of a group is used to call CompleteUploadVideo, and only on success is every
        /// row in that group flagged FileDeleted and its file removed; a failed or throwing group
        /// is left for a later run.
        /// </summary>
        private async Task CleanVideoRequests()
        {
            var pedidosDeTodosOsChamados = await Database.GetAllCompletedVideo();
            foreach (var requestList in pedidosDeTodosOsChamados)
            {
                try
                {
                    var pedido = requestList.Value.First();
                    var result = await Service.CompleteUploadVideo(pedido.File, pedido.VisitaID);
                    if (result.State == RequestResultState.Completed)
                    {
                        foreach (var request in requestList.Value)
                        {
                            request.FileDeleted = true;
                            await Database.SaveItemAsync(request);
                            RemoveFile(request.File);
                        }
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// Flags every completed non-video row returned by the database as FileDeleted, saves it
        /// and removes its file.
        /// </summary>
        async Task CleanAllRequest()
        {
            var request = await Database.GetAllCompletedNonVideos();
            foreach (var rqst in request)
            {
                rqst.FileDeleted = true;
                await Database.SaveItemAsync(rqst);
                RemoveFile(rqst.File);
            }
        }

        /// <summary>
        /// Counts all pending rows and publishes the value to TotalToUpload before returning it.
        /// </summary>
        public async Task<int> TotalItemToUpload()
        {
            var itens = await Database.CountNotCompleted();
            TotalToUpload = itens;
            return itens;
        }

        /// <summary>
        /// Counts pending status updates only and leaves TotalToUpload untouched.
        /// </summary>
        public async Task<int> StatusUpdateToUploadAsync()
        {
            return await Database.CountNotCompleted(CacheRequestType.StatusUpdate);
        }

        class CachedRequest
        {
            public CacheRequestType RequestType { get; set; }
            public string Info { get; set; }
            public string FileName { get; set; }
            public DateTime Date { get; set; }
            public bool Completed { get; set; }
        }

        /// <summary>
        /// Opens CachedRequests/Contents, creating either folder if absent, and returns the file
        /// handle instead of its text so videos can be streamed by UploadVideo.
        /// </summary>
        private async Task<PCLStorage.IFile> LoadFileStream(string fileName)
        {
            Log("Opening file " + fileName);
            IFolder rootFolder = await FileSystem.Current.LocalStorage.CreateFolderAsync("CachedRequests", CreationCollisionOption.OpenIfExists);

            IFolder plate = await rootFolder.CreateFolderAsync("Contents", CreationCollisionOption.OpenIfExists);
            IFile plateFile2 = await plate.GetFileAsync(fileName);

            return plateFile2;
        }


        /// <summary>
        /// Same folder lookup as LoadFileStream, but reads the whole file as text for replay.
        /// </summary>
        private async Task<string> LoadFile(string fileName)
        {
            Log("Opening file " + fileName);
            IFolder rootFolder = await FileSystem.Current.LocalStorage.CreateFolderAsync("CachedRequests", CreationCollisionOption.OpenIfExists);

            IFolder plate = await rootFolder.CreateFolderAsync("Contents", CreationCollisionOption.OpenIfExists);
            IFile plateFile2 = await plate.GetFileAsync(fileName);
            return await plateFile2.ReadAllTextAsync();

        }
        /// <summary>
        /// Writes the request body to a new file named from the current UTC ticks, where
        /// GenerateUniqueName resolves name clashes, and saves a pending row carrying the visit's
        /// call and visit IDs. Errors are only logged, so it returns true even when nothing was
        /// stored.
        /// </summary>
        public async Task<bool> CacheRequest(string request, CacheRequestType type, Services.Responses.VisitaPrestador visita)
        {
            try
            {
                Log("Caching request of type " + type.ToString());
                IFolder rootFolder = await FileSystem.Current.LocalStorage.CreateFolderAsync("CachedRequests", CreationCollisionOption.OpenIfExists);
                IFolder plate = await rootFolder.CreateFolderAsync("Contents", CreationCollisionOption.OpenIfExists);
                var now = DateTime.UtcNow;
                IFile plateFile = await plate.CreateFileAsync("request-" + now.Ticks + ".txt", CreationCollisionOption.GenerateUniqueName);
                await plateFile.WriteAllTextAsync(request);
                var requestCached = new RequestCached()
                {
                    ChamadoID = visita.ID_CHAMADO,
                    VisitaID = visita.ID_VISITA_TAKI,
                    File = plateFile.Name,
                    Type = type,
                    Date = now,
                    Completed = false,
                    FileDeleted = false
                };
                await Database.SaveItemAsync(requestCached);
                // Refreshes the pending count so bound views show the new item.
                await TotalItemToUpload();
            }

            catch (Exception e)
            {
                Log("Error caching request\n" + e.Message + "\n" + e.StackTrace);
            }
            return true;

        }

        /// <summary>
        /// Same flow as CacheRequest for schedule confirmations, which have no visit, so both IDs
        /// are stored as empty strings.
        /// </summary>
        public async Task<bool> CacheRequestScheduleConfirm(string request)
        {
            try
            {
                Log("Caching request of type " + CacheRequestType.ScheduleConfirm.ToString());
                IFolder rootFolder = await FileSystem.Current.LocalStorage.CreateFolderAsync("CachedRequests", CreationCollisionOption.OpenIfExists);
                IFolder plate = await rootFolder.CreateFolderAsync("Contents", CreationCollisionOption.OpenIfExists);
                var now = DateTime.UtcNow;
                IFile plateFile = await plate.CreateFileAsync("request-" + now.Ticks + ".txt", CreationCollisionOption.GenerateUniqueName);
                await plateFile.WriteAllTextAsync(request);
                var requestCached = new RequestCached()
                {
                    ChamadoID = "",
                    VisitaID = "",
                    File = plateFile.Name,
                    Type = CacheRequestType.ScheduleConfirm,
                    Date = now,
                    Completed = false,
                    FileDeleted = false
                };
                await Database.SaveItemAsync(requestCached);
                await TotalItemToUpload();
            }

            catch (Exception e)
            {
                Log("Error caching request\n" + e.Message + "\n" + e.StackTrace);
            }
            return true;

        }

        /// <summary>
        /// No file is written or copied here: the row only stores FileName, which LoadFileStream
        /// later expects to find under CachedRequests/Contents.
        /// </summary>
        public async Task<bool> CacheRequestVideo(string FileName, string IdVisitaTaki)
        {
            try
            {
                Log("Caching request of type " + CacheRequestType.Video.ToString());
                var now = DateTime.UtcNow;
                var requestCached = new RequestCached()
                {
                    ChamadoID = "",
                    VisitaID = IdVisitaTaki,
                    File = FileName,
                    Type = CacheRequestType.Video,
                    Date = now,
                    Completed = false,
                    FileDeleted = false
                };
                await Database.SaveItemAsync(requestCached);
                await TotalItemToUpload();
            }

            catch (Exception e)
            {
                Log("Error caching request\n" + e.Message + "\n" + e.StackTrace);
            }
            return true;

        }

        /// <summary>
        /// Returns the CachedRequests folder, creating it on first use.
        /// </summary>
        public async Task<IFolder> GetRootFolder()
        {
            var folder = await FileSystem.Current.LocalStorage.CreateFolderAsync("CachedRequests", CreationCollisionOption.OpenIfExists);
            return folder;
        }

        /// <summary>
        /// Deletes the named file only when it exists, so cleaning the same row twice does nothing
        /// the second time; returns true unless a storage call throws.
        /// </summary>
        async Task<bool> RemoveFile(string fileName)
        {
            IFolder rootFolder = await FileSystem.Current.LocalStorage.CreateFolderAsync("CachedRequests", CreationCollisionOption.OpenIfExists);

            IFolder plate = await rootFolder.CreateFolderAsync("Contents", CreationCollisionOption.OpenIfExists);
            if (await plate.CheckExistsAsync(fileName) == ExistenceCheckResult.FileExists)
            {
                IFile plateFile2 = await plate.GetFileAsync(fileName);
                await plateFile2.DeleteAsync();
            }
            return true;
        }

        /// <summary>
        /// Every message goes to the logger; only when the current application is an App is it also
        /// appended to Data.SyncLog with the local HH:mm:ss time. An empty string appends two
        /// newlines as a section break, while "Sincronização iniciada." at 14:05:09 becomes
        /// "14:05:09: Sincronização iniciada." followed by a newline.
        /// </summary>
        public void AppendSyncLog(string log)
        {
            var dateText = DateTime.Now.ToString("HH:mm:ss");
            var app = Application.Current as App;            
            Log(log);

            if (app != null)
            {
                if (log == "")
                {
                    app.Data.SyncLog += $"\n\n";
                }
                else
                {
                    app.Data.SyncLog += $"{dateText}: {log}\n";
                }
            }
        }


        public class ChunkUploadInfo
        {
            public ChunkUploadInfo()
            {
            }
        }
    }
}
