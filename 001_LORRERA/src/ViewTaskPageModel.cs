/*
 * View model for a modal page that shows one task of a visit. The reason list loads in the
 * background. One subscription on the task's status, reason id, quantity and reason text, plus the
 * reason list, recomputes the status label and the selected reason. It also sets the flags that
 * show the reason and free-text fields. A second subscription, on Visita and Task, collects the
 * guidance images for the task's type and attaches the matching photo files to each. FinishCommand
 * only closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Newtonsoft.Json;
using ReactiveUI;
using LORRERA.CustomElements.Tasks;
using LORRERA.Services.Responses;
using Xamarin.Forms;

namespace LORRERA
{
    public class ViewTaskPageModel : LORRERAPageModel
    {
        private VisitaPrestador.Tarefa _Task;

        public VisitaPrestador.Tarefa Task
        {
            get { return _Task; }
            set { this.RaiseAndSetIfChanged(ref _Task, value); }
        }

        private VisitaPrestador _Visita;

        public VisitaPrestador Visita
        {
            get { return _Visita; }
            set { this.RaiseAndSetIfChanged(ref _Visita, value); }
        }

        private IList<VisitaPrestador.MotivoTarefa> _ReasonList;

        public IList<VisitaPrestador.MotivoTarefa> ReasonList
        {
            get { return _ReasonList; }
            set { this.RaiseAndSetIfChanged(ref _ReasonList, value); }
        }

        private VisitaPrestador.MotivoTarefa _SelectedReason;

        public VisitaPrestador.MotivoTarefa SelectedReason
        {
            get { return _SelectedReason; }
            set { this.RaiseAndSetIfChanged(ref _SelectedReason, value); }
        }

        private int _Quantity;

        public int Quantity
        {
            get { return _Quantity; }
            set { this.RaiseAndSetIfChanged(ref _Quantity, value); }
        }

        private string _Status;

        public string Status
        {
            get { return _Status; }
            set { this.RaiseAndSetIfChanged(ref _Status, value); }
        }

        private string _Reason;

        public string Reason
        {
            get { return _Reason; }
            set { this.RaiseAndSetIfChanged(ref _Reason, value); }
        }

        private bool _IsNotExecuted;

        public bool IsNotExecuted
        {
            get { return _IsNotExecuted; }
            set => this.RaiseAndSetIfChanged(ref _IsNotExecuted, value);
        }

        private bool _IsNotExecutedOther;

        public bool IsNotExecutedOther
        {
            get { return _IsNotExecutedOther; }
            set => this.RaiseAndSetIfChanged(ref _IsNotExecutedOther, value);
        }

        private ICommand _FinishCommand;

        public ICommand FinishCommand
        {
            get { return _FinishCommand; }
            set { this.RaiseAndSetIfChanged(ref _FinishCommand, value); }
        }

        private IList<VisitaPrestador.TarefaImagemOrientacao> _ListaImagemOrientacao;

        public IList<VisitaPrestador.TarefaImagemOrientacao> ListaImagemOrientacao
        {
            get { return _ListaImagemOrientacao; }
            set { this.RaiseAndSetIfChanged(ref _ListaImagemOrientacao, value); }
        }

        public ViewTaskPageModel()
        {
            PageTitle = "Em atendimento";
            HasBackButton = true;
            TabBarVisible = false;
            PageTitleVisible = true;
            QuickBarVisible = true;
            // The back button uses the same modal close as FinishCommand.
            GoBackCommand = GoBackModalCommand;

            // Queuing the load lets the constructor return at once. ReasonList stays null until
            // the load completes, and then the subscription below runs again with the list.
            Device.BeginInvokeOnMainThread(async () =>
            {
                ReasonList = await Service.GetMotivoTarefasCahced();
            });
            this.WhenAnyValue(x => x.Task.ID_TAREFA_STATUS, 
                x => x.Task.ID_TAREFA_MOTIVO, 
                x => x.Task.QUANTIDADE, 
                x => x.Task.MOTIVO, 
                x => x.ReasonList)
            .Subscribe(tuple => 
            {
                // GetStatusName turns the numeric status into the label shown on the page.
                Status = GetStatusName(tuple.Item1);
                // The previous SelectedReason stays until the reason list has loaded; it becomes null
                // if the task's reason id is absent from the list.
                if(tuple.Item5 != null)
                    SelectedReason = tuple.Item2 != null ? tuple.Item5.FirstOrDefault(x => x.ID_TAREFA_MOTIVO == tuple.Item2.Value) : null;
                // Quantity and Reason are copies taken from Task, so editing them here does not
                // change Task.
                Quantity = tuple.Item3;
                Reason = tuple.Item4;
                // Only status value 3 counts as not executed.
                IsNotExecuted = tuple.Item1 == 3;
                // Both conditions must hold. For example, status 3 with reason id 12 sets both
                // flags and keeps Reason. Status 3 with reason id 5 sets only IsNotExecuted and
                // clears Reason.
                IsNotExecutedOther = IsNotExecuted && SelectedReason != null && SelectedReason.ID_TAREFA_MOTIVO == 12;
                // This runs after IsNotExecutedOther has been computed from the current reason.
                // Clearing the reason earlier would always make that flag false.
                if (!IsNotExecuted) SelectedReason = null;
                // The free-text reason is blanked whenever the "other" case does not apply, so
                // stale text is not shown.
                if (!IsNotExecutedOther) Reason = "";
            });
            // Nothing is saved here; finishing only closes the modal.
            FinishCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                GoBackModalCommand.Execute(null);
            });
            this.WhenAnyValue(x => x.Visita, x => x.Task)
            .Subscribe(tuple =>
            {
                // Nothing is computed until both the visit and the task are set. If the visit has
                // no guidance list, ListaImagemOrientacao keeps its previous value.
                if (tuple.Item1 != null && tuple.Item2 != null)
                {
                    if (tuple.Item1.LISTA_TAREFAS_IMAGENS_ORIENTACAO != null)
                    {
                        ListaImagemOrientacao = tuple.Item1.LISTA_TAREFAS_IMAGENS_ORIENTACAO.Where(tarefaImagemOrientacao =>
                                tarefaImagemOrientacao.ID_TIPO_TAREFA == tuple.Item2.ID_TIPO_TAREFA)
                            .Select(tarefaImagemOrientacao =>
                            {
                                // This writes PhotosList on the visit's own guidance objects,
                                // replacing it on every emission. A file matches only when both
                                // its guidance id and its task type match.
                                tarefaImagemOrientacao.PhotosList = new ObservableCollection<VisitaPrestador.TarefaImagemArquivo>(
                                    Visita.LISTA_VISITA_TAKI_TAREFA_ARQUIVOS.Where(tarefaImagemArquivo =>
                                        tarefaImagemArquivo.ID_TAREFA_IMAGENS_ORIENTACAO == tarefaImagemOrientacao.ID_TAREFA_IMAGENS_ORIENTACAO
                                        && tarefaImagemArquivo.ID_TIPO_TAREFA == tarefaImagemOrientacao.ID_TIPO_TAREFA));
                                
                                return tarefaImagemOrientacao;
                            })
                            .ToList();
                        
                    }
                }
            });
        }

        /// <summary>
        /// The int is cast to StatusTaskEnum. Completed and Canceled get their own labels; any
        /// other value, including one outside the enum, reads "Pendente".
        /// </summary>
        private string GetStatusName(int status)
        {
            switch ((StatusTaskEnum)status)
            {
                case StatusTaskEnum.Completed: return "Executado";
                case StatusTaskEnum.Canceled: return "Não Executado";
                default: return "Pendente";
            }
        }
    }
}
