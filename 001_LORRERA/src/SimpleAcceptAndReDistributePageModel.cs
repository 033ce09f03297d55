/*
 * Manages a page that distributes a visit to a selected technician, using ReactiveUI observables
 * to keep the commands and validation in sync. Setting Visita updates the title. Setting Date past
 * year 2000 rebuilds the technician list with each technician's visit count for that day. Editing
 * DS_HORARIO checks the time against the visit's period and writes DS_HORARIO_VALID. That flag, a
 * selected technician, the busy flag and the time rule together gate AcceptCommand, which saves
 * the distribution, runs UpdateCommand, reports the date and closes the modal.
 */
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using LORRERA.Pages;
using LORRERA.PageModels;
using Xamarin.Forms;
using Xamvvm;
using System.Collections.Generic;
using LORRERA.Services.Responses;
using LORRERA.Models;
using LORRERA.API;

namespace LORRERA
{
    public class SimpleAcceptAndReDistributePageModel : LORRERAPageModel
    {
        DateTime _Date;
        public DateTime Date
        {
            get => _Date;
            set => this.RaiseAndSetIfChanged(ref _Date, value);
        }

        VisitaPrestador _Visita;
        public VisitaPrestador Visita
        {
            get => _Visita;
            set => this.RaiseAndSetIfChanged(ref _Visita, value);
        }

        bool _HorarioVisivel;
        public bool HorarioVisivel
        {
            get => _HorarioVisivel;
            set => this.RaiseAndSetIfChanged(ref _HorarioVisivel, value);
        }

        string _DS_HORARIO;
        public string DS_HORARIO
        {
            get => _DS_HORARIO;
            set => this.RaiseAndSetIfChanged(ref _DS_HORARIO, value);
        }

        private bool _DS_HORARIO_VALID = true;
        public bool DS_HORARIO_VALID
        {
            get => _DS_HORARIO_VALID;
            set => this.RaiseAndSetIfChanged(ref _DS_HORARIO_VALID, value);
        }

        PrestadorTecnico _TecnicoSelecionado;
        public PrestadorTecnico TecnicoSelecionado
        {
            get => _TecnicoSelecionado;
            set => this.RaiseAndSetIfChanged(ref _TecnicoSelecionado, value);
        }

        IList<PrestadorTecnico> _ListaTecnicos;
        public IList<PrestadorTecnico> ListaTecnicos
        {
            get => _ListaTecnicos;
            set => this.RaiseAndSetIfChanged(ref _ListaTecnicos, value);
        }

        ICommand _UpdateListaTecnicosCommand;
        public ICommand UpdateListaTecnicosCommand
        {
            get => _UpdateListaTecnicosCommand;
            private set => this.RaiseAndSetIfChanged(ref _UpdateListaTecnicosCommand, value);
        }

        ICommand _AcceptCommand;
        public ICommand AcceptCommand
        {
            get => _AcceptCommand;
            private set => this.RaiseAndSetIfChanged(ref _AcceptCommand, value);
        }


        ICommand _OpenPhotoScheduleModal;
        public ICommand OpenPhotoScheduleModal
        {
            get => _OpenPhotoScheduleModal;
            set => this.RaiseAndSetIfChanged(ref _OpenPhotoScheduleModal, value);
        }

        ICommand _UpdateCommand;

        /// <summary>
        /// Opens the negotiation modal for the current visit and technician, and its completion
        /// handler decides the outcome. When updateDetails is true, the visit is saved as
        /// DISTRIBUIDO on success or REJEITADO otherwise, and failures appear as an alert. In every
        /// case the date is reported and this modal is closed.
        /// </summary>
        async Task<Unit> AcceptWithConditions(Unit a)
        {
            await PushModal<NegociacaoPageModel>((vm) =>
            {
                vm.Visita = Visita;
                vm.Tecnico = TecnicoSelecionado;
                vm.OnCompletionHandler = async (bool success, bool updateDetails) =>
                {
                    // Update the visit details
                    if(updateDetails)
                    {
                        await ShowLoadingModal(async () => {
                            try
                            {
                                await Service.AlteraDadosVisita(Visita.ID_VISITA_TAKI, TecnicoSelecionado.ID_PRESTADOR_TECNICO,
                                    success ? StatusMobile.DISTRIBUIDO : StatusMobile.REJEITADO, null,
                                    DS_HORARIO, null, null);
                            }
                            catch (Exception e)
                            {
                                await (this.GetCurrentPage() as ContentPage).DisplayAlert("Ops!", $"Problemas na alteração de dados de visita", "Ok");
                            }
                        });
                    }

                    var currentPage = this.GetCurrentPage();
                    AppData.DateEventHappened(this.Date);
                    await PopModal();
                };
            });

            return Unit.Default;
        }

        /// <summary>
        /// Rebuilds ListaTecnicos from the shared stats, setting each technician's NumberOfVisits
        /// to the count stored for Date's day offset. The new list holds the same technician
        /// objects, so the counts are written onto the shared instances.
        /// </summary>
        async Task<Unit> UpdateListaTecnicos(Unit a)
        {
            var stats = AppData.CurrentStats;

            List<PrestadorTecnico> lista = null;
            // Counts whole days from today to Date: two days ahead gives 2, today gives 0 and
            // yesterday gives -1. This number is the key into each technician's per-day counts.
            int dias = (this.Date - DateTime.Today).Days;
            if (stats.Tecnicos != null)
            {
                lista = new List<PrestadorTecnico>(stats.Tecnicos);
                foreach (var tecnico in lista)
                {
                    // Resets the count first, so a technician with no entry for that day shows
                    // zero instead of a count left over from an earlier date.
                    tecnico.NumberOfVisits = 0;
                    if (stats.ChamadosAtivosPorTecnico.ContainsKey(tecnico.ID_PRESTADOR_TECNICO))
                    {
                        var aux1 = stats.ChamadosAtivosPorTecnico[tecnico.ID_PRESTADOR_TECNICO];
                        if (aux1.ContainsKey(dias))
                        {
                            tecnico.NumberOfVisits = aux1[dias];
                        }
                    }
                }
            }
            else
            {
                // With no technicians in stats the list is empty, so this method never assigns
                // null.
                lista = new List<PrestadorTecnico>();
            }

            lista.Sort((x, y) => String.Compare(x.NM_PRESTADOR_TECNICO, y.NM_PRESTADOR_TECNICO, StringComparison.OrdinalIgnoreCase));
            ListaTecnicos = lista;

            return Unit.Default;
        }

        async Task<Unit> Accept(Unit a)
        {
            // Captured before awaiting, so the service call uses the technician selected when
            // Accept began.
            var selectedTecnico = TecnicoSelecionado;
            await ShowLoadingModal(async () => {
                try
                {
                    await Service.AlteraDadosVisita(Visita.ID_VISITA_TAKI, selectedTecnico.ID_PRESTADOR_TECNICO, 
                        StatusMobile.DISTRIBUIDO, null, DS_HORARIO, null, null);
                }
                catch (Exception e)
                {
                    await (this.GetCurrentPage() as ContentPage).DisplayAlert("Ops!", $"Problemas na alteração de dados de visita", "Ok");
                }
            });

            // The error is caught inside the lambda, so these steps also run after a failed call:
            // UpdateCommand receives the visit, AppData is told the date and the modal closes.
            UpdateCommand?.Execute(Visita);
            AppData.DateEventHappened(this.Date);
            await PopModal();

            return Unit.Default;
        }

        public ICommand UpdateCommand { get => _UpdateCommand; set { this.RaiseAndSetIfChanged(ref _UpdateCommand, value); } }

        public SimpleAcceptAndReDistributePageModel()
        {
            HasBackButton = true;
            HasMenuButton = false;
            QuickBarVisible = true;
            PageTitle = "Chamado";
            PageTitleVisible = true;
            HorarioVisivel = true;

            OpenPhotoScheduleModal = ReactiveCommand.CreateFromTask(async () =>
            {
                PushModal<PhotosSchedulePageModel>((x) =>
                {
                    x.ID_VISITA_TAKI = Visita.ID_VISITA_TAKI;
                    x.ID_CHAMADO = Visita.ID_CHAMADO;
                });
            });


            // Sets the title to Chamado followed by ID_CHAMADO whenever a non-null visit is set.
            this.WhenAnyValue(x => x.Visita)
                .Where(x => x != null)
                .Select(x => x.ID_CHAMADO)
                .Subscribe((text) =>
                {
                    this.PageTitle = $"Chamado {text}";
                });

            IObservable<bool> selectedTecnicoValid = this.WhenAnyValue(x => x.TecnicoSelecionado).Select(x => x != null);
            // Only the date matters here. The list is rebuilt whenever the technician or Date
            // changes while Date's year is past 2000, so the default DateTime, year 1, never
            // triggers it. CombineLatest emits only after both sources have produced a value.
            selectedTecnicoValid
                .CombineLatest(this.WhenAnyValue(x => x.Date), (tecnico, date) => { return date.Year > 2000; })
                .Subscribe((obj) => 
                {
                    if(obj)
                    {
                        UpdateListaTecnicos(Unit.Default);
                    }
                });

            var dsHorarioValid = this.WhenAnyValue(x => x.DS_HORARIO).Select(x => x != "00:00");
            var horarioVisivel = this.WhenAnyValue(x => x.Visita).Select(x => x != null && x.ExibeHorario);

            // Passes when there is no visit, when the visit hides the time, or when the time is
            // not 00:00. A visit with ExibeHorario true and DS_HORARIO 00:00 fails.
            var dsHorarioValidOrInvisible = dsHorarioValid.CombineLatest(horarioVisivel, (a, b) => !b || a);

            // Accept is enabled only when a technician is selected, the page is not busy,
            // DS_HORARIO_VALID is true and the time rule above holds.
            var canExecuteAccept = selectedTecnicoValid
                .CombineLatest(this.WhenAnyValue(x => x.IsBusy), (a, b) => a && !b)
                .CombineLatest(this.WhenAnyValue(x => x.DS_HORARIO_VALID), (a, b) => a && b)
                .CombineLatest(dsHorarioValidOrInvisible, (a, b) => a && b);

            // Runs on each DS_HORARIO change but not when only Visita changes, so validity
            // reflects the visit that was set at the last time edit.
            this.WhenAnyValue(x => x.DS_HORARIO).Subscribe((x) =>
            {
                var isValid = true;
                if (Visita != null)
                {
                    // Once a visit is set, DS_HORARIO is expected as hour:minute, and int.Parse
                    // throws on a null or non-numeric part.
                    var value = int.Parse(DS_HORARIO.Split(':').First());
                    var value2 = int.Parse(DS_HORARIO.Split(':').Last());
                        

                        // 1 - Manhã, entre 08h e 11h
                        // 2 - Tarde, entre 13h e 18h
                        // 3 - Alterada
                        // 4 - Livre, entre 08h e 18h

                    if(Visita.ID_VISITA_PERIODO == 1)
                    {
                        // Period 1 accepts hours 8 to 10 with any minutes, plus exactly 11:00. So
                        // 10:59 and 11:00 pass, while 11:01 and 07:30 fail.
                        if(value < 8 || value > 10)
                        {
                            if (!(value == 11 && value2 == 0))
                                isValid = false;
                        }
                    }
                    if (Visita.ID_VISITA_PERIODO == 2)
                    {
                        // Period 2 accepts 13:00 to 17:59 plus exactly 18:00, so 18:05 fails.
                        if (value < 13 || value > 17)
                        {
                            if (!(value == 18 && value2 == 0))
                                isValid = false;
                        }
                    }
                    if (Visita.ID_VISITA_PERIODO == 3)
                    {
                        // Period 3 accepts any hour from 18 onward, or exactly 00:00. So 17:30
                        // fails and 19:15 passes.
                        if (value < 18)
                        {
                            if (!(value == 0 && value2 == 0))
                                isValid = false;
                        }
                    }
                    if (Visita.ID_VISITA_PERIODO == 4)
                    {
                        // Period 4 accepts 08:00 to 17:59 plus exactly 18:00. Any period number
                        // not checked above leaves the time valid.
                        if ((value < 08 || value > 17) && !(value == 18 && value2 == 0))
                            isValid = false;
                    }
                }
                else if (DS_HORARIO != null)
                {
                    // Without a visit only 00:00 is valid. A null DS_HORARIO, as on the first
                    // emission, stays valid.
                    isValid = DS_HORARIO == "00:00";
                }

                

                DS_HORARIO_VALID = isValid;
            });

            UpdateListaTecnicosCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(UpdateListaTecnicos);
            // AcceptCommand takes canExecuteAccept, so its availability follows that observable.
            // The list command has no gate.
            AcceptCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(Accept, canExecuteAccept);
        }

    }
}
