/*
 * Page model with a fixed photo count and thumbnail address; its OpenModal command opens the photo
 * schedule page as a modal.
 */
using System;
using System.Windows.Input;
using ReactiveUI;
using Xamarin.Forms;

namespace LORRERA.PageModels
{
    public class GenericContentPageModel : LORRERAPageModel
    { 
        ICommand _OpenModal;
        public ICommand OpenModal { get => _OpenModal; private set => this.RaiseAndSetIfChanged(ref _OpenModal, value); }

        int _QuantityPhotos;
        public int QuantityPhotos { get => _QuantityPhotos; private set => this.RaiseAndSetIfChanged(ref _QuantityPhotos, value); }
        string _URLThumbPhoto;
        public string URLThumbPhoto { get => _URLThumbPhoto; private set => this.RaiseAndSetIfChanged(ref _URLThumbPhoto, value); }

        public GenericContentPageModel()
        {
            QuantityPhotos = 2;
            URLThumbPhoto = "https://files.example/api/visitas/imagensagendamento/urlRealArquivo/6f00c059-efbd-48c8-8391-dcd7412316d0/image";

            OpenModal = ReactiveCommand.CreateFromTask(async () =>
            {
                // The initializer passed here is empty, so it sets none of the pushed model's
                // properties.
                await
                PushModal<PhotosSchedulePageModel>((x) =>
                {
                });
            });
        }

    }
}
