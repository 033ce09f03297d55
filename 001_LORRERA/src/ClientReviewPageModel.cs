/*
 * View model for a client review step that collects a signature for the current Visita and then
 * finishes the visit. The two signature commands run only while Accept is true. One pushes a
 * signature page whose DoneCommand stores the drawing, and the other picks a photo and stores
 * that. Either path writes a base64 attachment under the signature-obtained key and then calls
 * Complete, which updates the mobile status, invokes CompletionHandler and opens the checklist
 * page. Separately, every non-null Fotos value is saved image by image to the device gallery under
 * names built from Visita's ID_CHAMADO, so Visita should be set before Fotos.
 */
using FFImageLoading;
using PCLStorage;
using ReactiveUI;
using DorvoLio.Base64Utils;
using DorvoLio.ImageUtils;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.PlatformServices;
using System.Threading.Tasks;
using LORRERA.API;
using LORRERA.API.Models;
using LORRERA.API.ResponseTypes;
using LORRERA.Custom_Elements;
using LORRERA.Helpers;
using LORRERA.Services;
using LORRERA.Services.Responses;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    public class ClientReviewPageModel : LORRERAPageModel, IVisitaCompletionHandlerSupport
    {
        private Action _CompletionHandler = null;
        private VisitaPrestador _Visita = null;
        private Questionario _Questionario = null;
        private List<CarouselImage> _Fotos = null;
        private bool _Accept = false;

        private System.Windows.Input.ICommand _OpenSignatureFormCommand = null;
        private System.Windows.Input.ICommand _TakeSignaturePictureCommand = null;
        private System.Windows.Input.ICommand _OpenEditTaskCommand = null;

        public Action CompletionHandler
        {
            get => _CompletionHandler;
            set => this.RaiseAndSetIfChanged(ref _CompletionHandler, value);
        }

        public VisitaPrestador Visita
        {
            get => _Visita;
            set => this.RaiseAndSetIfChanged(ref _Visita, value);
        }

        public Questionario Questionario
        {
            get => _Questionario;
            set => this.RaiseAndSetIfChanged(ref _Questionario, value);
        }

        public List<CarouselImage> Fotos
        {
            get => _Fotos;
            set => this.RaiseAndSetIfChanged(ref _Fotos, value);
        }

        public bool Accept
        {
            get => _Accept;
            set => this.RaiseAndSetIfChanged(ref _Accept, value);
        }

        public System.Windows.Input.ICommand OpenSignatureFormCommand
        {
            get => _OpenSignatureFormCommand;
            set => this.RaiseAndSetIfChanged(ref _OpenSignatureFormCommand, value);
        }

        public System.Windows.Input.ICommand TakeSignaturePictureCommand
        {
            get => _TakeSignaturePictureCommand;
            set => this.RaiseAndSetIfChanged(ref _TakeSignaturePictureCommand, value);
        }

        public System.Windows.Input.ICommand OpenEditTaskCommand
        {
            get => _OpenEditTaskCommand;
            set => this.RaiseAndSetIfChanged(ref _OpenEditTaskCommand, value);
        }

        public ClientReviewPageModel()
        {
            IFolder storageFolder = FileSystem.Current.LocalStorage;

            // Both signature commands observe this stream, so they can only execute while Accept
            // is true.
            IObservable<bool> signcond = this.WhenAnyValue(x => x.Accept);

            OpenSignatureFormCommand = ReactiveCommand.CreateFromTask<Unit, Unit>((a) => OpenSignatureForm(a), signcond);
            TakeSignaturePictureCommand = ReactiveCommand.CreateFromTask<Unit, Unit>((a) => TakeSignaturePicture(a), signcond);
            // The task to edit arrives as the command parameter and is opened in a modal page
            // together with the current Visita; this command is not gated by Accept.
            OpenEditTaskCommand = ReactiveCommand.CreateFromTask<VisitaPrestador.Tarefa, Unit>(async (task) => {
                await this.PushModalPageAsNewInstanceAsync<ViewTaskPageModel>(vm => {
                    vm.Visita = Visita;
                    vm.Task = task;
                });
                return Unit.Default;
            });

            // WhenAnyValue emits the current value on subscription, which is null at construction,
            // so the null check skips that first emission.
            this.WhenAnyValue(x => x.Fotos).Subscribe(async imgs =>
            {
                // salva as fotos do cliente na galeria
                // com o seguinte nome : "indexDaFoto_ID_CHAMADO"
                if (imgs != null)
                {
                    // The counter advances only after a successful save, so a failing image does
                    // not use up an index: with three photos where the second throws, the files
                    // are 0_X.jpg and 1_X.jpg for ID_CHAMADO X.
                    var imgId = 0;
                    foreach (var img in imgs)
                    {
                        // Each image runs on a background task that is awaited before the next
                        // begins, so saves happen one at a time in list order.
                        await Task.Run(async () =>
                        {
                            try
                            {
                                var f = await FileSystem.Current.GetFileFromPathAsync(img.ImageUri);
                                byte[] b = null;
                                // The whole file is copied into memory because the image service
                                // resizes a byte array rather than a path.
                                using (Stream file = await f.OpenAsync(PCLStorage.FileAccess.ReadAndWrite))
                                using (MemoryStream memoryStream = new MemoryStream())
                                {
                                    file.CopyTo(memoryStream);
                                    b = memoryStream.ToArray();
                                }
                                b = DependencyService.Get<LORRERA.Services.IImageService>().ResizeImage(b, 800f, 600f);

                                DependencyService.Get<LORRERA.Services.IMediaService>().SaveImageInGallery(b, $"{imgId}_{Visita.ID_CHAMADO}.jpg");
                                imgId++;
                            }
                            catch (Exception) { /* arquivo de imagem não existe */ }
                        }).ConfigureAwait(false);
                    }
                }
            });
        }

        /// <summary>
        /// Returns as soon as the page is pushed; the signature is stored later, when that page
        /// executes DoneCommand.
        /// </summary>
        private async Task<Unit> OpenSignatureForm(Unit a)
        {
            await Push<SignaturePageModel>(vm =>
            {
                vm.DoneCommand = new Command((obj) =>
                {
                    // The signature page passes the base64 image as the command parameter; a
                    // non-string parameter yields null here.
                    string encodedImage = obj as string;

                    // Both signature paths write to this same key, so the attachment holds
                    // whichever signature was captured.
                    Visita.Anexos[StatusMobile.INTERNO_ASSINATURA_OBTIDA] =
                        new AnexoVisita()
                        {
                            AssinaturaBase64 = encodedImage
                        };

                    Complete();
                });
            });

            return default;
        }

        private async Task<Unit> TakeSignaturePicture(Unit a)
        {
            string path = await LorreraMediaPicker.GetPhotoAsync();
            // When the picker returns no path, nothing is stored and Complete is not called.
            if (path != null)
            {
                DependencyService.Get<IResizer>().ResizeImageToFit(path, 1280, 1280);
                string encodedImage = DependencyService.Get<IBase64Converter>().ToBase64(path);
                Visita.Anexos[StatusMobile.INTERNO_ASSINATURA_OBTIDA] =
                    new AnexoVisita()
                    {
                        AssinaturaBase64 = encodedImage
                    };
                Complete();
            }


            return default;
        }

        /// <summary>
        /// Declared async void, so callers continue without waiting for the status update or the
        /// navigation.
        /// </summary>
        private async void Complete()
        {
            DependencyService.Get<IOrientationHandler>().ForcePortrait();

            Visita.ID_STATUS_MOBILE = Visita.ID_STATUS_MOBILE;

            await ShowLoadingModal(async () =>
            {
                // Sends the visit's current status with the current local time and routes the
                // request through the sync manager.
                await Service.UpdateStatusMobile(Visita, Visita.ID_STATUS_MOBILE, DateTime.Now, RequestConfig.ThruSyncManager);
            });

            // The handler runs only after the status update awaited above has finished, and before
            // the checklist page is pushed.
            if (CompletionHandler != null)
                CompletionHandler();

            await Push<SendChecklistPageModel>(vm => {
                vm.Visita = Visita;
            });
        }

    }
}
