/*
 * Drives a modal page for editing one task of a visit. It copies the task's status, reason,
 * quantity and note into editable properties, derives display flags and icons from them, and saves
 * or removes the task. Reactive subscriptions set up in the constructor keep those fields in step
 * with Task, Visita and the reason list, which loads asynchronously from the service.
 * FinishCommand stops the copying subscription, validates, sends a clone carrying the edits to the
 * service, then copies the result into the existing Task object and closes. A quantity of zero or
 * less routes to RemoveTaskCommand instead.
 */
using Polly;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using LORRERA.Services;
using LORRERA.Services.Responses;
using static LORRERA.Services.Responses.VisitaPrestador;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    public class EditTaskPageModel : LORRERAPageModel, IBasePageModel
    {
        public EditTaskPageModel()
        {
            PageTitle = "Em atendimento";
            HasBackButton = true;
            TabBarVisible = false;

            PageTitleVisible = true;
            QuickBarVisible = true;

            GoBackCommand = GoBackModalCommand;

            // The reason list arrives after the constructor returns, so anything reading
            // ReasonList must allow it to be null at first.
            Device.BeginInvokeOnMainThread(async () =>
            {
                ReasonList = await Service.GetMotivoTarefasCahced();
            });

            this.WhenAnyValue(x => x.Visita, x => x.Task).Subscribe((tuple) =>
            {
                // Builds the orientation-image list only for the current task's type. Each entry's
                // PhotosList is replaced with the visit's files that match both its orientation id
                // and its task type, and the entries are the visit's own objects changed in place.
                if (tuple.Item1 != null && tuple.Item2 != null && tuple.Item1.LISTA_TAREFAS_IMAGENS_ORIENTACAO != null)
                {
                    ListaImagemOrientacao = tuple.Item1.LISTA_TAREFAS_IMAGENS_ORIENTACAO.Where(tarefaImagemOrientacao => tarefaImagemOrientacao.ID_TIPO_TAREFA == tuple.Item2.ID_TIPO_TAREFA).Select(tarefaImagemOrientacao =>
                    {
                        tarefaImagemOrientacao.PhotosList = new ObservableCollection<TarefaImagemArquivo>(Visita.LISTA_VISITA_TAKI_TAREFA_ARQUIVOS.Where((tarefaImagemArquivo) =>
                        {
                            return tarefaImagemArquivo.ID_TAREFA_IMAGENS_ORIENTACAO == tarefaImagemOrientacao.ID_TAREFA_IMAGENS_ORIENTACAO && tarefaImagemArquivo.ID_TIPO_TAREFA == tarefaImagemOrientacao.ID_TIPO_TAREFA;
                        }));
                        return tarefaImagemOrientacao;
                    }).ToList();
                }
            });

            this.WhenAnyValue(x => x.Status, x => x.SelectedReason).Subscribe((tuple) =>
            {
                // Status 3 is the not-executed state and 2 the completed one, and the glyphs equal
                // ICON_SELECIONADO and ICON_DESELECIONADO. Reason id 12 is the one that also needs
                // the free-text Reason, matching ValidForm.
                IsNotExecuted = tuple.Item1 == 3;
                StatusCanceladoText = IsNotExecuted ? "\uF192" : "\uF10C";
                StatusCompletoText = tuple.Item1 == 2 ? "\uF192" : "\uF10C";
                IsNotExecutedOther = IsNotExecuted && tuple.Item2 != null && tuple.Item2.ID_TAREFA_MOTIVO == 12;

                // Leaving status 3 clears the chosen reason and text so they are not sent with
                // another status. Setting SelectedReason here fires this subscription once more,
                // which then finds nothing new to clear.
                if (!IsNotExecuted)
                {
                    SelectedReason = null;
                    Reason = null;
                }
            });

            // Copies the task into the editable fields and runs again when ReasonList arrives.
            // SelectedReason becomes null if the task's reason id is missing from the list. The subscription is
            // disposed in FinishCommand so later changes to Task do not overwrite the edits.
            var initObservavle = this.WhenAnyValue(x => x.Task.ID_TAREFA_STATUS, x => x.Task.ID_TAREFA_MOTIVO, x => x.Task.QUANTIDADE, x => x.Task.MOTIVO, x => x.ReasonList).Subscribe((tuple) =>
            {
                // Status is set before the reason fields, so the status subscription has already
                // run when SelectedReason and Reason are assigned from the task.
                Status = tuple.Item1;
                if (tuple.Item5 != null)
                {
                    // Example: a task reason id of 12 with ReasonList loaded picks the entry whose
                    // ID_TAREFA_MOTIVO is 12. While ReasonList is still null, the current
                    // SelectedReason is left alone.
                    SelectedReason = tuple.Item2.HasValue ? tuple.Item5.FirstOrDefault(x => x.ID_TAREFA_MOTIVO == tuple.Item2.Value) : null;
                }
                Quantity = tuple.Item3;
                Reason = tuple.Item4;
            });

            // The status comes in as a string parameter such as "2" or "3". int.Parse throws on
            // anything that is not a number.
            SetStatusCommand = ReactiveCommand.Create((string status) =>
            {
                Status = int.Parse(status);
            });

            FinishCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // This is disposed before validation, so even when the form is rejected, later
                // changes to Task no longer reach the fields.
                initObservavle.Dispose();
                var page = this.GetCurrentPage() as ContentPage;
                // A quantity of zero or less is treated as removing the task rather than saving
                // it.
                if (Quantity > 0)
                {
                    var invalidMessage = ValidForm();
                    if (!string.IsNullOrEmpty(invalidMessage))
                    {
                        await page.DisplayAlert("Validação", invalidMessage, "Ok");
                        return;
                    }

                    IsBusy = true;
                    // The edits go onto a clone, so the shared Task stays unchanged unless the
                    // save completes.
                    var task = Task.Clone();
                    task.ID_TAREFA_STATUS = Status;
                    task.ID_TAREFA_MOTIVO = SelectedReason == null ? (int?)null : SelectedReason.ID_TAREFA_MOTIVO;
                    task.MOTIVO = Reason;
                    task.QUANTIDADE = Quantity;
                    var saveFailed = false;
                    try
                    {
                        // An error inside the call shows an alert and yields an empty Tarefa, not
                        // null. That empty object is then discarded and the page stays open.
                        var response = await this.ShowLoadingModal<Tarefa>(async () =>
                        {
                            try
                            {
                                return await Service.EditarTarefa(Visita, task);
                            }
                            catch (Exception ex)
                            {
                                // This flag is how the outer code tells a failed save from a real
                                // response, since both come back as a Tarefa.
                                saveFailed = true;
                                await page.DisplayAlert("Problemas ao salvar tarefa", ex.Message, "Ok");
                            }
                            finally
                            {
                                // IsBusy is cleared here and again in the outer finally. That
                                // keeps it false on every path, including exceptions raised
                                // outside this lambda.
                                IsBusy = false;
                            }
                            return new Tarefa();
                        });

                        if (saveFailed)
                        {
                            return;
                        }

                        // Task itself is not reassigned; Copy is called on it with the saved
                        // values. A null response falls back to the local clone that was sent.
                        Task.Copy(response != null ? response : task);
                        GoBackModalCommand.Execute(null);
                    }
                    catch (Exception ex)
                    {
                        await page.DisplayAlert("Problemas ao salvar tarefa", ex.Message, "Ok");
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }
                else
                {
                    RemoveTaskCommand.Execute(null);
                }
            });

            RemoveTaskCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // Only a true answer from the interaction's handler removes the task and closes
                // the page.
                if (await ConfirmDeleteInteraction.Handle("Confirma a remoção da tarefa da visita? Você não poderá voltar atrás."))
                {
                    SaveRemoveTaskCommand.Execute(Task);
                    GoBackModalCommand.Execute(null);
                }
            });
        }

        /// <summary>
        /// Returns the first validation message, or null when the form can be saved. Status 1
        /// counts as no status chosen, and status 3 needs a reason, plus text when the reason is
        /// 12. Example: status 3 with reason 12 and an empty Reason returns the explanation
        /// message, while status 2 always passes.
        /// </summary>
        private string ValidForm()
        {
            if (Status == 1)
            {
                return "Por favor selecione um status.";
            }
            if (Status == 3)
            {
                if (SelectedReason == null)
                {
                    return "Por favor selecione um motivo.";
                }
                if (SelectedReason.ID_TAREFA_MOTIVO == 12 && string.IsNullOrEmpty(Reason))
                {
                    return "Por favor explique qual o motivo.";
                }
            }
            return null;
        }

        private Tarefa _Task;
        /// <summary>
        /// The task object shared with the caller. This class changes its members only through Copy
        /// after a save.
        /// </summary>
        public Tarefa Task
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

        /// <summary>
        /// Null until the service call started in the constructor finishes.
        /// </summary>
        private IList<MotivoTarefa> _ReasonList;
        public IList<MotivoTarefa> ReasonList
        {
            get { return _ReasonList; }
            set { this.RaiseAndSetIfChanged(ref _ReasonList, value); }
        }

        private MotivoTarefa _SelectedReason;
        public MotivoTarefa SelectedReason
        {
            get { return _SelectedReason; }
            set { this.RaiseAndSetIfChanged(ref _SelectedReason, value); }
        }

        /// <summary>
        /// FinishCommand uses this to choose between saving (above zero) and removing (zero or
        /// less).
        /// </summary>
        private int _Quantity;
        public int Quantity
        {
            get { return _Quantity; }
            set { this.RaiseAndSetIfChanged(ref _Quantity, value); }
        }

        private int _Status;
        /// <summary>
        /// The values this class checks are 1 (no status chosen), 2 (completed) and 3 (not
        /// executed).
        /// </summary>
        public int Status
        {
            get { return _Status; }
            set { this.RaiseAndSetIfChanged(ref _Status, value); }
        }

        /// <summary>
        /// Free-text explanation, required only with reason 12 under status 3.
        /// </summary>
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
            set { this.RaiseAndSetIfChanged(ref _IsNotExecuted, value); }
        }

        /// <summary>
        /// True only while status 3 is chosen with reason 12, so the view can show the text field.
        /// </summary>
        private bool _IsNotExecutedOther;
        public bool IsNotExecutedOther
        {
            get { return _IsNotExecutedOther; }
            set { this.RaiseAndSetIfChanged(ref _IsNotExecutedOther, value); }
        }

        private ICommand _SetStatusCommand;
        public ICommand SetStatusCommand
        {
            get { return _SetStatusCommand; }
            set { this.RaiseAndSetIfChanged(ref _SetStatusCommand, value); }
        }

        private ICommand _FinishCommand;
        public ICommand FinishCommand
        {
            get { return _FinishCommand; }
            set { this.RaiseAndSetIfChanged(ref _FinishCommand, value); }
        }

        private ICommand _RemoveTaskCommand;
        public ICommand RemoveTaskCommand
        {
            get { return _RemoveTaskCommand; }
            set { this.RaiseAndSetIfChanged(ref _RemoveTaskCommand, value); }
        }

        private ICommand _SaveRemoveTaskCommand;
        public ICommand SaveRemoveTaskCommand
        {
            get { return _SaveRemoveTaskCommand; }
            set { this.RaiseAndSetIfChanged(ref _SaveRemoveTaskCommand, value); }
        }

        private string _StatusCompletoText = "\uF10C";
        public string StatusCompletoText
        {
            get { return _StatusCompletoText; }
            set { this.RaiseAndSetIfChanged(ref _StatusCompletoText, value); }
        }

        private string _StatusCanceladoText = "\uF10C";
        public string StatusCanceladoText
        {
            get { return _StatusCanceladoText; }
            set { this.RaiseAndSetIfChanged(ref _StatusCanceladoText, value); }
        }

        /// <summary>
        /// Handle on this interaction supplies the removal confirmation, and its answer decides
        /// whether the task is removed.
        /// </summary>
        private Interaction<string, bool> _ConfirmDeleteInteraction;
        public Interaction<string, bool> ConfirmDeleteInteraction
        {
            get { return _ConfirmDeleteInteraction; }
            set { this.RaiseAndSetIfChanged(ref _ConfirmDeleteInteraction, value); }
        }

        /// <summary>
        /// Rebuilt when Visita or Task changes, but only while both and the visit's image list are
        /// set.
        /// </summary>
        IList<TarefaImagemOrientacao> _ListaImagemOrientacao;
        public IList<TarefaImagemOrientacao> ListaImagemOrientacao
        {
            get { return _ListaImagemOrientacao; }
            set { this.RaiseAndSetIfChanged(ref _ListaImagemOrientacao, value); }
        }

        const string ICON_DESELECIONADO = "\uF10C";
        const string ICON_SELECIONADO = "\uF192";

    }
}
