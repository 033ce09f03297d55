/*
 * Backs a popup that edits how much of one material a visit uses. Material, Visita,
 * ConfirmDeleteInteraction and SaveRemoveMaterialCommand are set from outside before FinishCommand
 * runs. Quantity follows Material.QUANTIDADE until Finish runs. RemoveCommand only sets it to
 * zero. Finish then saves a positive quantity through the service, or asks for confirmation and
 * passes the material on for removal.
 */
using System;
using System.Reactive.Linq;
using ReactiveUI;
using System.Windows.Input;
using Rg.Plugins.Popup.Services;
using LORRERA.Services.Responses;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    public class EditMaterialPageModel : LORRERAPageModel
    {
        private VisitaPrestador.Material _Material;

        public VisitaPrestador.Material Material
        {
            get { return _Material; }
            set { this.RaiseAndSetIfChanged(ref _Material, value); }
        }

        private VisitaPrestador _Visita;

        public VisitaPrestador Visita
        {
            get { return _Visita; }
            set { this.RaiseAndSetIfChanged(ref _Visita, value); }
        }

        private int _Quantity;

        public int Quantity
        {
            get { return _Quantity; }
            set { this.RaiseAndSetIfChanged(ref _Quantity, value); }
        }

        private ICommand _FinishCommand;

        public ICommand FinishCommand
        {
            get { return _FinishCommand; }
            set { this.RaiseAndSetIfChanged(ref _FinishCommand, value); }
        }

        private ICommand _RemoveCommand;

        public ICommand RemoveCommand
        {
            get { return _RemoveCommand; }
            set { this.RaiseAndSetIfChanged(ref _RemoveCommand, value); }
        }

        private ICommand _SaveRemoveMaterialCommand;

        public ICommand SaveRemoveMaterialCommand
        {
            get { return _SaveRemoveMaterialCommand; }
            set { this.RaiseAndSetIfChanged(ref _SaveRemoveMaterialCommand, value); }
        }

        private Interaction<string, bool> _ConfirmDeleteInteraction;

        public Interaction<string, bool> ConfirmDeleteInteraction
        {
            get => _ConfirmDeleteInteraction;
            set => this.RaiseAndSetIfChanged(ref _ConfirmDeleteInteraction, value);
        }

        public EditMaterialPageModel()
        {
            // This subscription keeps Quantity equal to Material.QUANTIDADE. It is kept so Finish
            // can stop it.
            var initObservavle = this.WhenAnyValue(x => x.Material.QUANTIDADE)
            .Subscribe(tuple =>
            {
                Quantity = tuple;
            });

            // Removal happens only when FinishCommand runs and sees a quantity of zero.
            RemoveCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                Quantity = 0;
            });

            FinishCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // Stopping the sync first means that copying the saved result into Material cannot
                // push a value back into Quantity. After a first Finish, Quantity no longer
                // follows Material.
                initObservavle.Dispose();

                // A quantity above zero is saved. Zero or less goes to the removal path instead.
                if (Quantity > 0)
                {
                    IsBusy = true;
                    try
                    {
                        // The edit is made on a clone, so Material stays as it was if the service
                        // call throws.
                        var newMaterial = Material.Clone();
                        newMaterial.QUANTIDADE = Quantity;

                        VisitaPrestador.Material materialRes;
                        try
                        {
                            materialRes = await Service.EditarMaterial(Visita, newMaterial);
                            // The service's returned material is used when there is one; a null
                            // result falls back to the local clone with the new quantity.
                            Material.Copy(materialRes ?? newMaterial);
                        }
                        catch (InvalidOperationException e)
                        {
                            // Only InvalidOperationException is shown to the user. Other
                            // exceptions still pass through the finally block, which resets
                            // IsBusy.
                            await (this.GetCurrentPage() as ContentPage).DisplayAlert("Error ao salvar material", e.Message, "Ok");
                        }
                    }
                    finally
                    {
                        IsBusy = false;
                    }

                    // The popup closes after a successful save and also after the error alert has
                    // been dismissed.
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
                }
                else
                {
                    // ReactiveUI throws if no handler is registered for this interaction, so the
                    // page must register one that returns the user's yes or no.
                    var confirm = await ConfirmDeleteInteraction.Handle("Confirma a remoção do material da visita? Você não poderá voltar atrás.");
                    if (confirm)
                    {
                        // The removal command gets the original Material, and the popup closes at
                        // once without waiting for the command to finish.
                        SaveRemoveMaterialCommand.Execute(Material);
                        Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
                    }
                }
            });
        }
    }
}
