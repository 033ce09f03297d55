/*
 * Backs a page that shows the photos attached to a scheduled visit as a carousel. Once both
 * ID_VISITA_TAKI and ID_CHAMADO are set, Load fetches the visit's photo list from the service and
 * the page is retitled with the ticket number. Position tracks the zero-based carousel index, and
 * PositionInteger mirrors it one-based for display.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using static LORRERA.Services.Responses.VisitaPrestador;

namespace LORRERA.PageModels
{
    public class PhotosSchedulePageModel : LORRERAPageModel
    {
        public string _ID_CHAMADO;
        public string ID_CHAMADO { get => _ID_CHAMADO; set => this.RaiseAndSetIfChanged(ref _ID_CHAMADO, value); }
        public string _ID_VISITA_TAKI;
        public string ID_VISITA_TAKI { get => _ID_VISITA_TAKI; set => this.RaiseAndSetIfChanged(ref _ID_VISITA_TAKI, value); }
        public List<FotoAgendamento> _LST_IMAGENS_AGENDAMENTO;
        public List<FotoAgendamento> LST_IMAGENS_AGENDAMENTO { get => _LST_IMAGENS_AGENDAMENTO; set => this.RaiseAndSetIfChanged(ref _LST_IMAGENS_AGENDAMENTO, value); }
        public int _Position;
        public int Position
        {
            get => _Position;
            set
            {
                this.RaiseAndSetIfChanged(ref _Position, value);
                // One-based copy of the index: Position 2 shows as 3.
                PositionInteger = value + 1;
            }
        }
        public int _PositionInteger = 1;
        public int PositionInteger { get => _PositionInteger; set => this.RaiseAndSetIfChanged(ref _PositionInteger, value); }
        public ICommand _SetPosition;
        public ICommand SetPosition { get => _SetPosition; set => this.RaiseAndSetIfChanged(ref _SetPosition, value); }
        
        /// <summary>
        /// The task type and description of the task whose photos were asked for (set from the task
        /// list in UpdateStatusPageModel); the page does not read them.
        /// </summary>
        public int TaskType { get; set; }
        public string Description { get; set; }

        public bool _IsBusy;
        public bool IsBusy  { get => _IsBusy; set => this.RaiseAndSetIfChanged(ref _IsBusy, value); }

        public PhotosSchedulePageModel()
        {
            HasBackButton = true;
            HasMenuButton = false;
            HasHeader = true;
            PageTitleVisible = true;
            QuickBarVisible = true;
            TabBarVisible = false;
            PageTitle = "Chamado";

            // Starts busy so the page shows loading until Load finishes; it stays busy if the two
            // IDs are never both set.
            IsBusy = true;

            GoBackCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await this.PopModal();
                
            });
            
            // WhenAnyValue emits the current pair on subscribe and again whenever either ID
            // changes, so Load runs each time both are non-null.
            this.WhenAnyValue(x => x.ID_VISITA_TAKI,x => x.ID_CHAMADO).Subscribe(x =>
            {
                if (x.Item1 != null && x.Item2 != null)
                {
                    // Load is not awaited; if it faults, the exception is only written to debug
                    // output.
                    Load().ContinueWith(t => System.Diagnostics.Debug.WriteLine(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
                    // For example, ID_CHAMADO "123" gives the title "Chamado 123".
                    PageTitle = $"Chamado {x.Item2}";
                }
            });
        }

        /// <summary>
        /// Resets IsBusy in a finally, so it is cleared even if the service call throws.
        /// </summary>
        public async Task Load ()
        {
            IsBusy = true;

            try
            {
                // This check matters only when Load is called directly, because the subscription
                // already requires a non-null visit ID.
                if (ID_VISITA_TAKI != null)
                    LST_IMAGENS_AGENDAMENTO =  (await Service.GetListaFotosAgendamento(ID_VISITA_TAKI));
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
