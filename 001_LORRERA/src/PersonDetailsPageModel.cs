/*
 * Shows one technician's visits for a single selected day, grouped by period, with day navigation,
 * refresh, call and open-details actions. Changing the date clears the list at once and, after a
 * half-second throttle, loads that day's visits from the service. A reactive chain turns the
 * loaded list into ordered period groups, and a second one computes whether to show an empty
 * state. Opening a visit pushes a modal that can ask this model to reload the current day.
 */
using System;
using ReactiveUI;
using System.Windows.Input;
using LORRERA.Services.Responses;
using System.Linq;
using Splat;
using Xamarin.Forms;
using LORRERA.Services;
using LORRERA.API;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace LORRERA
{
    public class PersonDetailsPageModel : LORRERAPageModel, ITimeAwareModel
    {
        /// <summary>
        /// Selected day; every load and every clear of the list is driven by changes to it.
        /// </summary>
        private DateTime _Date;
        public DateTime Date
        {
            get { return _Date; }
            set { this.RaiseAndSetIfChanged(ref _Date, value); }
        }

        /// <summary>
        /// Must be set before a load does anything, as the update step skips the request when it is
        /// null.
        /// </summary>
        private PrestadorTecnico _Tecnico;
        public PrestadorTecnico Tecnico
        {
            get { return _Tecnico; }
            set { this.RaiseAndSetIfChanged(ref _Tecnico, value); }
        }

        private ICommand _NextDayCommand;
        public ICommand NextDayCommand
        {
            get { return _NextDayCommand; }
            set { this.RaiseAndSetIfChanged(ref _NextDayCommand, value); }
        }

        private ICommand _PrevDayCommand;
        public ICommand PrevDayCommand
        {
            get { return _PrevDayCommand; }
            set { this.RaiseAndSetIfChanged(ref _PrevDayCommand, value); }
        }

        private ICommand _RefreshCommand;
        public ICommand RefreshCommand
        {
            get { return _RefreshCommand; }
            set { this.RaiseAndSetIfChanged(ref _RefreshCommand, value); }
        }
        
        private ICommand _CallCommand;
        public ICommand CallCommand
        {
            get { return _CallCommand; }
            set { this.RaiseAndSetIfChanged(ref _CallCommand, value); }
        }
        
        private ICommand _OpenDetailsCommand;
        public ICommand OpenDetailsCommand
        {
            get { return _OpenDetailsCommand; }
            set { this.RaiseAndSetIfChanged(ref _OpenDetailsCommand, value); }
        }
        
        /// <summary>
        /// Raw visits for the current date; Items and NoItems are derived from it, and it is reset
        /// to an empty list on each date change.
        /// </summary>
        private IList<VisitaPrestador> _AllItems;
        public IList<VisitaPrestador> AllItems
        {
            get { return _AllItems; }
            set { this.RaiseAndSetIfChanged(ref _AllItems, value); }
        }

        /// <summary>
        /// Period groups derived from AllItems; stays at its default until the first non-null list
        /// arrives.
        /// </summary>
        private readonly ObservableAsPropertyHelper<IEnumerable<Grouping<string, VisitaPrestador>>> _Items;
        public IEnumerable<Grouping<string, VisitaPrestador>> Items => _Items.Value;

        private FormattedString _LabelPhone;
        public FormattedString LabelPhone
        {
            get { return _LabelPhone; }
            set { this.RaiseAndSetIfChanged(ref _LabelPhone, value); }
        }

        public PersonDetailsPageModel()
        {
            PageTitle = "Detalhes do técnico";
            HasMenuButton = true;
            TabBarVisible = true;
            PageTitleVisible = true;
            QuickBarVisible = true;
            HasBackButton = true;
            
            Date = DateTime.Today;

            // Date may move between today and today plus four days: back is enabled only above
            // today, forward only below today plus four. For example, at today plus three one more
            // forward step reaches today plus four, and forward then disables.
            PrevDayCommand = ReactiveCommand.Create(() => Date = Date.AddDays(-1), this.WhenAnyValue(x => x.Date).Select(x => x > DateTime.Today));
            NextDayCommand = ReactiveCommand.Create(() => Date = Date.AddDays(1), this.WhenAnyValue(x => x.Date).Select(x => x < DateTime.Today.AddDays(4)));
            OpenDetailsCommand = new Command(OpenDetails);
            const string DESCONHECIDO = "DESCONHECIDO";

            // Throttling means rapid taps load only the last date chosen, while the clear below
            // runs on every change.
            this.WhenAnyValue(x => x.Date).Throttle(TimeSpan.FromSeconds(0.5)).Subscribe(Update);
            this.WhenAnyValue(x => x.Date).Subscribe(date =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    AllItems = new List<VisitaPrestador>();
                });
            });

            // Fixed period order; a description not in this list gets index -1, so it sorts and
            // groups ahead of the known periods.
            var ordem = new List<string> { "MANHÃ", "COMERCIAL", "TARDE", "NOITE" };

            this.WhenAnyValue(x => x.AllItems)
            .Where(x => x != null)
                .Select(o =>
                    o.Select(x => {
                        // Each visit is given this model's open-details command so its row can
                        // open the modal.
                        x.DetailsCommand = OpenDetailsCommand;
                        return x;
                    })                    
                    .Where(x => StatusMobileUtils.VisivelProTecnico(x))
                    .OrderBy(x => ordem.IndexOf(x.VISITA_PERIODO.DESCRICAO))
                    
                    .GroupBy(x => ordem.IndexOf(x.VISITA_PERIODO.DESCRICAO))
                    .Select(p => {
                        // The group title comes from the first item's period description, or the
                        // fallback label when that description is null.
                        return new Grouping<string, VisitaPrestador>(p.FirstOrDefault().VISITA_PERIODO.DESCRICAO ?? DESCONHECIDO, p);
                    })
                ).ToProperty(this, x => x.Items, out _Items, default(IEnumerable<Grouping<string, VisitaPrestador>>));

            // Counts the same visible items that Items shows, so NoItems matches what is on
            // screen.
            var itemsCount = this.WhenAnyValue(x => x.AllItems)
            .Where(x => x != null)
                .Select(o => o.Count(x => StatusMobileUtils.VisivelProTecnico(x)));

            // Refresh reloads the current date and is disabled while a load is running.
            RefreshCommand = ReactiveCommand.Create(() => Update(Date), this.WhenAnyValue(x => x.IsBusy).Select(x => x == false));

            LabelPhone = AppData.LabelWithImage("\uF095", "LIGAR", Color.White, 14);
            CallCommand = new Command(Call);
               
            var isBusy = this.WhenAnyValue(x => x.IsBusy);
            
            // The empty state shows only when no visible items remain and no load is in progress,
            // so an empty list during loading does not flash it.
            itemsCount.CombineLatest(isBusy, (count, busy) => (count == 0 && busy == false))
                      .ToProperty(this, x => x.NoItems, out _NoItems, initialValue: false);
        }

        private readonly ObservableAsPropertyHelper<bool> _NoItems;
        public bool NoItems => _NoItems.Value;

        /// <summary>
        /// Gives the modal the visit, technician and date, hides the schedule, and hands it a
        /// command that reloads this page's current date after a change there.
        /// </summary>
        private async void OpenDetails(object obj)
        {
            await this.PushModal<SimpleAcceptAndReDistributePageModel>(vm =>
            {
                vm.Visita = (VisitaPrestador)obj;
                vm.TecnicoSelecionado = Tecnico;
                vm.HorarioVisivel = false;
                vm.Date = Date;
                vm.UpdateCommand = new Command(() => Update(Date));
                vm.GoBackCommand = GoBackModalCommand;
            });
        }

        /// <summary>
        /// Busy is set and cleared through the main thread because the fetch runs on a worker task.
        /// </summary>
        private async void Update(DateTime date)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy = true;
            });

            try
            {
                if (Tecnico != null)
                {
                    await Task.Run(async () =>
                    {
                        var items = await Service.ChamadosDisponiveis(Tecnico.ID_PRESTADOR, Tecnico.ID_PRESTADOR_TECNICO, date);
                        
                        // A response for a date the user has already left is dropped; for example,
                        // moving from Monday to Tuesday while Monday's request is in flight keeps
                        // Monday's result from replacing Tuesday's list.
                        if (Date == date)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                AllItems = items;
                            });
                        }
                    }).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // A failed load leaves the current list as it is; the user can refresh to try again.
            }
            finally
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    IsBusy = false;
                });
            }
        }

        private async void Call()
        {
            // Dials by joining the technician's area code and mobile number into a tel URI.
            Device.OpenUri(new Uri($"tel://{Tecnico.NR_DDD_CELULAR}{Tecnico.NR_CELULAR}"));
        }

        /// <summary>
        /// Lets time-aware callers reload a given date; the result is still applied only if it
        /// matches the selected Date.
        /// </summary>
        public void UpdateByEvent(DateTime date)
        {
            Update(date);
        }
    }
}
