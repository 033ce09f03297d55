/*
 * Shows the active visits in Items as map pins and opens a visit's review page when its pin is
 * tapped. Whenever Items is set to a new non-null list, the constructor's pipeline keeps the
 * visits accepted by StatusMobileUtils.IsChamadoAtivo, sorts them by NR_ORDEM_VISITA and turns
 * each into a Pin whose tap calls OpenDetails. The read-only Pins property exposes the result.
 * OpenDetails pushes ReviewVisitaPageModel with the tapped visit.
 */
using System;
using System.Reactive.Linq;
using ReactiveUI;
using System.Net.Http;
using System.Collections.Generic;
using System.Reactive.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Polly;
using Xamarin.Forms;
using System.Linq;
using Flurl.Http;
using Plugin.Connectivity;
using Diacritics.Extensions;
using Xamarin.Forms.Maps;
using LORRERA.Custom_Elements.StopWatchControl;
using LORRERA.Services.Responses;
using Plugin.ExternalMaps;
using Plugin.ExternalMaps.Abstractions;
using LORRERA.API;

namespace LORRERA
{
    public class MapReviewPageModel : LORRERAPageModel
    {
        public MapReviewPageModel()
        {
            StartCommand = new Command(Start);

            HasBackButton = true;
            HasMenuButton = true;
            PageTitleVisible = true;
            TabBarVisible = true;
            PageTitleVisible = true;

            PageTitle = "Ordenação de chamados";

            // The pipeline runs only when the Items reference changes, because
            // RaiseAndSetIfChanged compares references, so adding to the same list in place does
            // not rebuild the pins. The result is a deferred LINQ query, so each enumeration of
            // Pins builds fresh Pin objects.
            _Pins = this.WhenAnyValue(x => x.Items)
                .Where(x => x != null)
                .Select(list =>
                {
                    return list.Where(x => StatusMobileUtils.IsChamadoAtivo(x)).OrderBy(x => x.NR_ORDEM_VISITA);
                })
                .Select(list =>
                {
                    return list.Select(x => {
                        // Missing coordinates fall back to 0. The CEP is padded on the right to
                        // eight characters, so "1234567" becomes "12345670". ENDERECO_VISITA and
                        // its CEP must be non-null.
                        var pin = new Pin()
                        {
                            Type = PinType.Place,
                            Position = new Position(x.ENDERECO_VISITA.NR_LATITUDE.GetValueOrDefault(), x.ENDERECO_VISITA.NR_LONGITUDE.GetValueOrDefault()),
                            Address = x.ENDERECO_VISITA.LOGRADOURO + ", " + x.ENDERECO_VISITA.NUMERO + " - " + x.ENDERECO_VISITA.MUNICIPIO + " - " + x.ENDERECO_VISITA.ESTADO + " - Brasil - " + x.ENDERECO_VISITA.CEP.PadRight(8, '0'),
                            Label = x.CHAMADO.NOME
                        };

                        pin.MarkerClicked += (sender, e) =>
                        {
                            OpenDetails(pin, x);
                        };

                        return pin;
                    });
                })
                .ToProperty(this, x => x.Pins);
        }

        private ICommand _StartCommand;
        public ICommand StartCommand
        {
            get => _StartCommand;
            set => this.RaiseAndSetIfChanged(ref _StartCommand, value);
        }

        private IList<VisitaPrestador> _Items;
        public IList<VisitaPrestador> Items
        {
            get => _Items;
            set => this.RaiseAndSetIfChanged(ref _Items, value);
        }

        private ObservableAsPropertyHelper<IEnumerable<Pin>> _Pins;
        public IEnumerable<Pin> Pins => _Pins.Value;

        void Start()
        {
        }

        void OpenDetails(Pin pin, VisitaPrestador visita)
        {
            // Push creates ReviewVisitaPageModel and sets its Visita in the callback, which starts
            // that page's title, start-command and checklist pipelines.
            Push<ReviewVisitaPageModel>((vm) => vm.Visita = visita);
        }
    }
}
