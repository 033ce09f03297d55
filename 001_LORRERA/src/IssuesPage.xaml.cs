/*
 * Shows a day's visits as two draggable stacks, one for regular visits and one for fit-in
 * (FL_ENCAIXE) visits. Assigning ViewModel wires it up: each non-null Items value rebuilds both
 * stacks, and interaction handlers turn view-model prompts into alerts or the time-estimate entry.
 * Cells in each stack are chained through PreviousItem/NextItem in NR_ORDEM_VISITA order. When a
 * drop ends, SendNewOrder copies each main cell's CurrentPosition into its visit, passes the
 * result to UpdateSortOrder and recomputes the positions cells compare against.
 */
using Flurl;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;

namespace LORRERA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IssuesPage : ContentPage, IBasePage<IssuesPageModel>, IViewFor<IssuesPageModel>, IActivatable
    {
        private IssuesPageModel _ViewModel;
        public IssuesPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
        }

        public IssuesPageModel ViewModel
        {
            get => _ViewModel;
            set
            {
                _ViewModel = value;
                // Runs on every assignment, so each view model gets its own subscriptions and
                // handlers. The value must not be null, since ConfigureObservables dereferences
                // it.
                ConfigureObservables();
            }
        }

        /// <summary>
        /// Separate auto-property: a value set through the IViewFor interface is not seen by
        /// ViewModel and does not run ConfigureObservables.
        /// </summary>
        object IViewFor.ViewModel { get; set; }

        private void ConfigureObservables()
        {
            // WhenAnyValue also emits the current Items at subscription, so both stacks are built
            // at once if Items is already non-null.
            ViewModel.WhenAnyValue(x => x.Items)
                .Where(x => x != null)
                .Subscribe(BuildListView);

            // Unlike the subscription above, this one is not filtered, so KeepThisOrder is set on
            // every Items change, null included.
            ViewModel.WhenAnyValue(x => x.Items)
                .Subscribe(x =>
                {
                    ViewModel.KeepThisOrder = true;
                });
            
            ViewModel.OfflineInteraction.RegisterHandler(async arg =>
            {
                await DisplayAlert("Chamados ativos", arg.Input, "OK");
                arg.SetOutput(Unit.Default);
            });

            ViewModel.ConnectionErrorInteraction.RegisterHandler(async arg =>
            {
                await DisplayAlert("Chamados ativos", arg.Input, "OK");
                arg.SetOutput(Unit.Default);
            });

            ViewModel.ScheduleConfirmInteraction.RegisterHandler(async arg =>
            {
                await DisplayAlert("Confirmar agendamento", arg.Input, "OK");
                arg.SetOutput(Unit.Default);
            });

            // Only ManualEntry is handled: the interaction completes with 0 at once, and the
            // entered minutes arrive later through the TimeEstimate button callback.
            ViewModel.TimeEstimateInteraction.RegisterHandler(arg =>
            {
                if (arg.Input == EstimateInteractionStep.ManualEntry)
                {
                    ViewModel.IsUpdatingRepropramar = true;
                    ViewModel.IsUpdatingLayout = true;
                    arg.SetOutput(0);
                    // Replaces any earlier callback. On press it clears both flags and copies the
                    // minutes, then calls IncrementarHorarioInicio before executing
                    // ScheduleConfirmCommand, in that order.
                    TimeEstimate.OnButtonPressed = () =>
                    {
                        ViewModel.IsUpdatingRepropramar = false;
                        ViewModel.IsUpdatingLayout = false;
                        ViewModel.Minutes = TimeEstimate.Minutes;
                        ViewModel.IncrementarHorarioInicio();
                        ViewModel.ScheduleConfirmCommand.Execute(null);
                    };
                }
            });
        }

        public void BuildListView(IEnumerable<Grouping<string, Services.Responses.VisitaPrestador>> list)
        {
            BuildMainList(list);
            BuildEncaixeList(list);
            ViewModel.GetNewIssues();
        }

        private void BuildMainList(IEnumerable<Grouping<string, Services.Responses.VisitaPrestador>> list)
        {
            MainContainer.Children.Clear();
            // Flattens every group and keeps non-fit-in visits sorted by NR_ORDEM_VISITA; for
            // example, orders 2, 0, 1 become cells for 0, 1, 2.
            var query = from @group in list
                        from o in @group
                        where o.FL_ENCAIXE == false
                        orderby o.NR_ORDEM_VISITA
                        select o;

            DraggableCell previousItem = null;
            MainContainer.BatchBegin();
            foreach (var item in query)
            {
                var cell = new DraggableCell
                {
                    ScrollView = StoppableScroll,
                    ScrollViewContent = MainContainer,
                    IsCallBaseVisible = false,
                    IsScheduleRowVisible = true,
                };

                cell.CurrentContent = cell;
                cell.BindingContext = item;

                // Builds the chain: the first cell's PreviousItem is null, and each later cell
                // becomes its predecessor's NextItem.
                cell.PreviousItem = previousItem;
                if (previousItem != null)
                {
                    previousItem.NextItem = cell;
                }

                previousItem = cell;
                MainContainer.Children.Add(cell);
            }
            MainContainer.BatchCommit();

            // Ends the chain at the last cell; skipped when the query is empty.
            if (previousItem != null)
            {
                previousItem.NextItem = null;
            }

            // Count() runs the lazy query again. The button shows only when there is at least one
            // regular visit and Date is no later than one workday after today.
            ScheduleLabelButton.IsVisible = (query.Count() > 0 && ViewModel.Date <= DorvoLio.Utils.Utils.AddWorkdays(DateTime.Today.Date, 1));
        }

        private void BuildEncaixeList(IEnumerable<Grouping<string, Services.Responses.VisitaPrestador>> list)
        {
            EncaixeContainer.Children.Clear();
            var query = from @group in list
                        from o in @group
                        where o.FL_ENCAIXE == true
                        orderby o.NR_ORDEM_VISITA
                        select o;

            // Fit-in stack: the same chaining as BuildMainList, but into EncaixeContainer, and
            // AddIssuesButton appears only when there is at least one fit-in visit.
            AddIssuesButton.IsVisible = query.Count() > 0;

            DraggableCell previousItem = null;
            MainContainer.BatchBegin();
            foreach (var item in query)
            {
                var cell = new DraggableCell
                {
                    ScrollView = StoppableScroll,
                    ScrollViewContent = EncaixeContainer,
                    IsCallBaseVisible = false,
                    Encaixe = true,
                    IsScheduleRowVisible = true,
                    isIssues = true
                };

                cell.CurrentContent = cell;
                cell.BindingContext = item;

                cell.PreviousItem = previousItem;
                if (previousItem != null)
                {
                    previousItem.NextItem = cell;
                }

                previousItem = cell;
                EncaixeContainer.Children.Add(cell);
            }
            MainContainer.BatchCommit();

            if (previousItem != null)
            {
                previousItem.NextItem = null;
            }
        }

        private void CalculatePositions(IEnumerable<Grouping<string, Services.Responses.VisitaPrestador>> list)
        {
            // MainContainer itself is scanned, since BuildMainList adds its cells straight to it.
            var stacks = new[] { MainContainer };
            var command = new Command(() => SendNewOrder());
            foreach (var stack in stacks)
            {
                var cells = stack.Children.OfType<DraggableCell>();
                List<double> yPositions = new List<double>();
                foreach (var cell in cells)
                {
                    // The cell's index in the stack becomes both CurrentPosition and
                    // InitialPosition; for example, the third cell gets 2.
                    cell.CurrentPosition = yPositions.Count;
                    cell.InitialPosition = cell.CurrentPosition;
                    // Every cell holds the same list instance, which is filled during the loop, so
                    // afterwards each cell sees the Y of every cell in the stack.
                    cell.KeyPositions = yPositions;
                    // One shared command, so a drop ending on any cell triggers SendNewOrder.
                    cell.OnDropEnded = command;
                    yPositions.Add(cell.Y);
                }

            }
        }
        
        void SendNewOrder()
        {
            FirebaseAnalytics.AnalyticsService.GetService().LogEvent("chamados_atualizar_ordem");
            var listaChamados = GetVisitOrder();
            ViewModel.UpdateSortOrder(listaChamados);
            // Recomputing resets InitialPosition to the new order and refreshes the Y positions.
            CalculatePositions(ViewModel.Items);
        }
        
        public Dictionary<Services.Responses.VisitaPrestador, int> GetVisitOrder()
        {
            var dic = new Dictionary<Services.Responses.VisitaPrestador, int> { };
            
            // Walks cells in child order and writes each cell's CurrentPosition into its visit's
            // NR_ORDEM_VISITA; the returned map holds the same numbers.
            foreach (var child in MainContainer.Children.OfType<DraggableCell>())
            {
                var item = child.BindingContext as Services.Responses.VisitaPrestador;
                item.NR_ORDEM_VISITA = child.CurrentPosition;
                // A visit bound to two cells keeps its first entry in the map.
                if (!dic.ContainsKey(item))
                    dic.Add(item, item.NR_ORDEM_VISITA.GetValueOrDefault());
            }

            return dic;
        }
    }
}
