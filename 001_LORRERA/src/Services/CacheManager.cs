/*
 * Static helpers over Akavache's BlobCache stores. The Secure store holds the current user and the
 * waiting-time start record. LocalMachine holds the profile photo bytes. UserAccount holds base64
 * copies of files and the visits dated today. Photos flow from CachedUserPhoto, which falls back
 * to CacheUserPhoto when the key is missing; that in turn wraps DownloadUserPhoto. Visits are
 * keyed by ID_VISITA_TAKI and expire at the next local midnight, and ChamadosEmCache reads them
 * back filtered by technician.
 */
using System;
using Xamarin.Essentials;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Akavache;
using Flurl;
using Flurl.Http;
using ReactiveUI;
using Xamarin.Forms;
using LORRERA.Services.Responses;
using LORRERA.Models;
using System.Linq;

namespace LORRERA.Services {
    public class CacheManager : ReactiveObject {

        /// <summary>
        /// Both accessors cast Application.Current to App, so they only work inside the running
        /// App.
        /// </summary>
        public static WebService Service => (Application.Current as App).Service;

        public static AppData AppData => (Application.Current as App).Data;

        /// <summary>
        /// The resize call runs before the base64 conversion. The entry is keyed by the file path
        /// itself and expires after seven days.
        /// </summary>
        public static async Task < Unit > CacheFile(string file) {

            DependencyService.Get < DorvoLio.ImageUtils.IResizer > ().ResizeImageToFit(file, 1280, 1280);
            var base64 = DependencyService.Get < DorvoLio.Base64Utils.IBase64Converter > ().ToBase64(file);
            return await BlobCache.UserAccount.InsertObject(file, base64, TimeSpan.FromDays(7));
        }

        /// <summary>
        /// Reads the base64 string that CacheFile stored under the same path. A missing key
        /// surfaces as Akavache's KeyNotFoundException.
        /// </summary>
        public static async Task < String > RestoreFile(string filename) {

            return await BlobCache.UserAccount.GetObject < string > (filename);
        }

        internal static async Task < PrestadorTecnico > GetCurrentUser() {
            var cache = Akavache.BlobCache.Secure;
            // Returns null when no user has been cached yet.
            try {
                return await cache.GetObject < PrestadorTecnico > ("currentUser");
            } catch (KeyNotFoundException) {
                return null;
            }
        }

        internal static VisitaTempoEspera GetCacheDataInicioTempEspera() {
            var cache = Akavache.BlobCache.Secure;
            try {
                // Wait() blocks the calling thread until the Secure cache answers; a missing key
                // yields null.
                return cache.GetObject < VisitaTempoEspera > ("currentDataInicioTempEspera").Wait();
            } catch (KeyNotFoundException) {
                return null;
            }
        }

        /// <summary>
        /// Caches user's photo
        /// </summary>
        /// <returns>Cached downloaded image.</returns>
        /// <param name="tecnico">Tecnico.</param>
        public static IObservable < byte [] > CacheUserPhoto(PrestadorTecnico tecnico) {
            var cache = Akavache.BlobCache.LocalMachine;
            // The side effect runs on each emitted value. A null (failed download) leaves any
            // previously stored photo in place. Otherwise the old entry is invalidated, ignoring
            // errors, and the new bytes are stored for two days.
            return DownloadUserPhoto(tecnico).Do(bytes => {
                if (bytes != null) {
                    try {
                        cache.Invalidate("profile_photo");
                    } catch (Exception e) {}
                    cache.Insert("profile_photo", bytes, System.TimeSpan.FromDays(2));
                }
            });
        }

        /// <summary>
        /// downloads user's photo
        /// </summary>
        /// <returns>The user photo.</returns>
        /// <param name="tecnico">Tecnico.</param>
        public static IObservable < byte [] > DownloadUserPhoto(PrestadorTecnico tecnico) {
            var url = tecnico.PERFIL_BUCKET_AWS;

            // Emits exactly one value and then completes, on RxApp.TaskpoolScheduler. Download
            // failures become a null value rather than OnError, so subscribers never see an error
            // from this observable.
            return Observable.Create < byte [] > (observer => Scheduler.Schedule(RxApp.TaskpoolScheduler, async() => {
                try {
                    var image = await new Url(url).GetBytesAsync();
                    observer.OnNext(image);
                } catch (Exception e) {
                    observer.OnNext(null);
                }
                observer.OnCompleted();
            }));
        }

        /// <summary>
        /// Gets the cached user's photo, an image source.
        /// </summary>
        /// <returns>The user photo.</returns>
        /// <param name="tecnico">Tecnico.</param>
        public static IObservable < ImageSource > CachedUserPhoto(PrestadorTecnico tecnico) {
            // Only KeyNotFoundException triggers the fallback, which downloads and caches the
            // photo before emitting it.
            var photo = BlobCache.LocalMachine.Get("profile_photo").Catch((KeyNotFoundException e) => CacheUserPhoto(tecnico));

            return photo.Select(bytes => {
                // A null from a failed download maps to the bundled placeholder image.
                if (bytes == null) {
                    return ImageSource.FromResource("LORRERA.Resources.person.png");
                } else {
                    // The factory builds a new MemoryStream on each call, so the image source can
                    // be read more than once.
                    return ImageSource.FromStream(() => {
                        return new MemoryStream(bytes);
                    });
                }
            });
        }

        internal static void CacheCurrentUser(PrestadorTecnico tecnico) {
            var cache = Akavache.BlobCache.Secure;

            cache.InsertObject("currentUser", tecnico);
            cache.Flush();

            // Subscribe() is what starts the download, because the observable from
            // Observable.Create does nothing until subscribed.
            CacheUserPhoto(tecnico).Subscribe();
        }

        public static void CacheDataInicioTempEspera(VisitaTempoEspera v) {
            var cache = Akavache.BlobCache.Secure;
            // Invalidating first leaves the key holding only the latest record.
            cache.Invalidate("currentDataInicioTempEspera");

            cache.InsertObject("currentDataInicioTempEspera", v);
            cache.Flush();

        }

        internal static void RemoveCurrentUserFromCache() {
            var cache = Akavache.BlobCache.Secure;
            // Only the user entry is dropped; the cached photo in LocalMachine stays.
            cache.Invalidate("currentUser");
        }

        public static async Task < IList < VisitaPrestador >> ChamadosEmCache(string ID_PRESTADOR_TECNICO, DateTime date) {
            var cache = BlobCache.UserAccount;
            // Reads every VisitaPrestador in UserAccount after a one-second delay, then keeps
            // those of the given technician.
            var objects = await cache.GetAllObjects < VisitaPrestador > ().Delay(TimeSpan.FromSeconds(1));

            var list = objects.Where(visita => visita.ID_PRESTADOR_TECNICO == ID_PRESTADOR_TECNICO).ToList();

            return list;
        }

        /// <summary>
        /// Returns to the caller before the inserts finish, so callers cannot await completion.
        /// </summary>
        public static async void CacheChamados(string ID_PRESTADOR_TECNICO, DateTime date, ListaVisitaPrestadorResponse result) {
            if (result != null && result.LISTA_VISITA_PRESTADOR != null) {

                var cache = BlobCache.UserAccount;
                var dateLocal = DateTime.Today;
                dateLocal = dateLocal.ToUniversalTime();
                // Time left until local midnight. For example, at 18:00 this is 6 hours, so the
                // entries expire at midnight.
                var dateTomorrow = DateTime.Today.AddDays(1) - DateTime.Now;

                var count = 0;

                foreach (var visita in result.LISTA_VISITA_PRESTADOR) {
                    if (visita.ID_PRESTADOR_TECNICO == ID_PRESTADOR_TECNICO && visita.DATA_CENTRAL_VISITA.HasValue) {
                        // Both sides are midnight values converted to UTC, so only visits dated
                        // today are stored.
                        if (visita.DATA_CENTRAL_VISITA.HasValue && visita.DATA_CENTRAL_VISITA.Value.Date.ToUniversalTime() == dateLocal) {
                            var ID_VISITA_TAKI = visita.ID_VISITA_TAKI;
                            await cache.InsertObject(ID_VISITA_TAKI, visita, dateTomorrow);
                            count++;
                        }
                    }

                }

                await cache.Flush();
            }
        }

        public static async Task CacheChamado(VisitaPrestador visita) {
            // The JSON store write is awaited first. After it, the blob cache keeps only the
            // current user's visits dated today, compared as local dates without UTC conversion.
            await JSONServices.Current.CacheVisita(visita);

            if (AppData.CurrentUser != null && visita != null) {
                var cache = BlobCache.UserAccount;

                var date = DateTime.Today;
                var dateTomorrow = DateTime.Today.AddDays(1) - DateTime.Now;

                if (visita.ID_PRESTADOR_TECNICO == AppData.CurrentUser.ID_PRESTADOR_TECNICO) {
                    if (visita.DATA_CENTRAL_VISITA.HasValue && visita.DATA_CENTRAL_VISITA.Value.Date == date.Date) {
                        var ID_VISITA_TAKI = visita.ID_VISITA_TAKI;
                        await cache.InsertObject(ID_VISITA_TAKI, visita, dateTomorrow);
                        await cache.Flush();

                    }

                }
            }
        }

        public static void CacheRequest(string request, ConnectionState minimumConnectionState) {

        }

        public static void SendRequests() {}
    }
}
