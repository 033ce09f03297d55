/*
 * Page model for a virtual badge screen showing the current technician's CPF, RG, name, a fixed
 * "Técnico" title and a photo. The constructor wires reactive pipelines from the Tecnico property
 * into read-only helper properties and the Imagem property, and only then assigns
 * AppData.CurrentUser to Tecnico, which drives every pipeline. The photo pipeline fetches a cached
 * user photo and falls back to a bundled person image when the lookup errors or yields null.
 */
using ReactiveUI;
using ReactiveUI.XamForms;
using DorvoLio.Utils;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using LORRERA.Services;
using LORRERA.Services.Responses;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    public class BadgePageModel : LORRERAPageModel, IBasePageModel
    {
        ObservableAsPropertyHelper<string> _CPF;
        public string CPF => _CPF.Value;

        ObservableAsPropertyHelper<string> _RG;
        public string RG => _RG.Value;

        ObservableAsPropertyHelper<string> _Name;
        public string Name => _Name.Value;

        ObservableAsPropertyHelper<string> _Title;
        public string Title => _Title.Value;

        public BadgePageModel()
        {
            QuickBarVisible = false;
            PageTitle = "Crachá virtual";
            HasHeader = false;
            PageTitleVisible = true;
            TabBarVisible = false;

            // Null technicians are filtered out, so the selectors below never dereference a
            // missing value and the helpers keep their defaults until a technician arrives.
            var tecnico = this.WhenAnyValue(x => x.Tecnico).Where(x => x != null);

            // The CPF number is formatted through the AsCPF extension before being prefixed with
            // its label.
            tecnico.Select(x => $"CPF: {x.NR_CPF.AsCPF()}").ToProperty(this, x => x.CPF, out _CPF);
            tecnico.Select(x => $"RG: {x.NR_RG}").ToProperty(this, x => x.RG, out _RG);
            tecnico.Select(x => x.NM_PRESTADOR_TECNICO).ToProperty(this, x => x.Name, out _Name);

            tecnico.Select(x => "Técnico").ToProperty(this, x => x.Title, out _Title);

            // Placeholder shown until the cached photo stream produces an image.
            Imagem = ImageSource.FromResource("LORRERA.Resources.person.png");

            var toSource = new[] {
                    ImageSource.FromResource("LORRERA.Resources.person.png")
                }.ToObservable();
            // Each non-null technician starts a cached photo lookup; an error switches to
            // toSource, so the bundled person image is used, and a null source is replaced by that
            // same image before Imagem is set.
            tecnico
            .ObserveOn(RxApp.MainThreadScheduler)
            .SubscribeOn(RxApp.MainThreadScheduler)
            .SelectMany(arg => CacheManager.CachedUserPhoto(arg))
            .OnErrorResumeNext(toSource)
            .Catch<ImageSource, Exception>(arg => null)
            .Select(source => source ?? ImageSource.FromResource("LORRERA.Resources.person.png"))            
            .Subscribe(source =>  {
                if(source!=null)
                    Imagem = source;
            });


            // Setting Tecnico feeds every WhenAnyValue pipeline above, filling CPF, RG, Name,
            // Title and the photo.
            Tecnico = AppData.CurrentUser;

            // Closing pops this page from the modal stack.
            CloseCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(async _ =>
            {
                return await PopModal();
            });
        }

        ImageSource _Imagem;
        public ImageSource Imagem { get => _Imagem; set => this.RaiseAndSetIfChanged(ref _Imagem, value); }

        ICommand _CloseCommand;
        public ICommand CloseCommand { get => _CloseCommand; set => this.RaiseAndSetIfChanged(ref _CloseCommand, value); }

        PrestadorTecnico _Tecnico;
        public PrestadorTecnico Tecnico { get => _Tecnico; private set => this.RaiseAndSetIfChanged(ref _Tecnico, value); }
    }
}
