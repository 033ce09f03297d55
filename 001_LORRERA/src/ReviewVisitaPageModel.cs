/*
 * Shows one visit as a call page and lets the user start it. Each non-null Visita that is assigned
 * drives three pipelines set up in the constructor. The title becomes "Chamado" followed by
 * ID_CHAMADO. StartCommand can execute only when the visit's Date equals today. The checklist is
 * fetched from Service.ChecklistAgendamento into Checklist. Start closes the page with Pop.
 */
using System;
using System.Reactive.Linq;
using ReactiveUI;
using System.Windows.Input;
using Xamarin.Forms;
using System.Reactive.Threading.Tasks;
using LORRERA.Services;
using LORRERA.Custom_Elements.StopWatchControl;
using System.Reactive;
using Xamvvm;
using Plugin.Settings;
using LORRERA.Custom_Elements;
using Flurl.Http;
using LORRERA.Services.Responses;
using System.Reactive.Subjects;
using Rg.Plugins.Popup.Extensions;
using SkiaSharp;
using System.Linq;
using Newtonsoft.Json;

namespace LORRERA
{
    [DisableCache]
    public class ReviewVisitaPageModel : LORRERAPageModel, IBasePageModel
    {
        public ReviewVisitaPageModel()
        {

            HasBackButton = true;
            HasMenuButton = true;
            QuickBarVisible = true;
            PageTitle = "Chamado";
            PageTitleVisible = true;
            TabBarVisible = true;

            this
                .WhenAnyValue(x => x.Visita)
                .Where(x => x != null)
                .Select(x => x.ID_CHAMADO)
                .Subscribe((text) =>
                {
                    PageTitle = $"Chamado {text}";
                });

            // DateTime.Today has no time part, so a Date that carries a time of day never enables
            // the command; for example, today at 09:30 compares unequal.
            IObservable<bool> start = this
                .WhenAnyValue(x => x.Visita)
                .Where(x => x != null)
                .Select(x => x.Date)
                .Select(date => date == DateTime.Today); ;

            StartCommand = ReactiveCommand.Create(Start, start);


            // Checklist stays null until the first response arrives. SelectMany does not cancel
            // earlier requests, so if Visita changes again, the response that finishes last is the
            // one shown.
            _Checklist = this
                .WhenAnyValue(x => x.Visita)
                .Where(x => x != null)
                .SelectMany((visita) => Service.ChecklistAgendamento(Visita).ToObservable())
                .ToProperty(this, x => x.Checklist);
        }

        private VisitaPrestador _Visita;
        public VisitaPrestador Visita
        {
            get => _Visita;
            set => this.RaiseAndSetIfChanged(ref _Visita, value);
        }

        private ICommand _StartCommand;
        public ICommand StartCommand
        {
            get => _StartCommand;
            set => this.RaiseAndSetIfChanged(ref _StartCommand, value);
        }

        private ObservableAsPropertyHelper<ChecklistAgendamentoResponse> _Checklist;
        public ChecklistAgendamentoResponse Checklist => _Checklist.Value;

        void Start()
        {
           Pop();
        }
    }
}
