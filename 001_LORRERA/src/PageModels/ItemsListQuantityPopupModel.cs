/*
 * Drives a searchable popup where the user ticks items and enters quantities. The constructor's
 * list is kept in _allItems. SearchCommand replaces SelectableItems with a filtered or full copy.
 * Selection and quantity live on the shared item objects, so they survive filtering. DoneCommand
 * checks the full list and passes an Id-to-quantity dictionary to SuccessCommand, which the caller
 * must set before Done runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ReactiveUI;
using LORRERA.Models;
using Xamarin.Forms;

namespace LORRERA.PageModels
{
    public class ItemsListQuantityPopupModel : LORRERAPageModel
    {
        private string _popupTitle = "MUDE O TÍTULO!";
        public string PopupTitle
        {
            get => _popupTitle;
            set => this.RaiseAndSetIfChanged(ref _popupTitle, value);
        }

        private string _labelType = "Tarefa";
        public string LabelType
        {
            get => _labelType;
            set => this.RaiseAndSetIfChanged(ref _labelType, value);
        }

        private string _errorMessage;
        public string ErrorMessage
        {
            get => _errorMessage;
            set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
        }

        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            set => this.RaiseAndSetIfChanged(ref _searchText, value);
        }

        private ICommand _searchCommand;
        public ICommand SearchCommand
        {
            get => _searchCommand;
            set => this.RaiseAndSetIfChanged(ref _searchCommand, value);
        }

        private void SearchCommandExecute()
        {
            ErrorMessage = null;
            if (string.IsNullOrEmpty(SearchText) || string.IsNullOrWhiteSpace(SearchText))
            {
                // Blank text restores the full list, but only when the shown count differs, so an
                // unfiltered list is not rebuilt.
                if (SelectableItems.Count != _allItems.Count())
                    SelectableItems = new System.Collections.ObjectModel.ObservableCollection<SelectableItemWithQuantity>(_allItems);
            }
            else
            {
                // Every search starts from the full list and matches a case-insensitive substring
                // of Name: "cab" matches both "Cabo" and "Cabo Flex".
                var result = _allItems.Where(w => w.Name.ToLower().Contains(SearchText.ToLower())).Select(s => s).ToArray();

                SelectableItems = new System.Collections.ObjectModel.ObservableCollection<SelectableItemWithQuantity>(result);
            }
        }

        private System.Collections.ObjectModel.ObservableCollection<SelectableItemWithQuantity> _selectableItems;
        public System.Collections.ObjectModel.ObservableCollection<SelectableItemWithQuantity> SelectableItems
        {
            // Created empty on first read, so bindings never get null.
            get => _selectableItems ?? (_selectableItems = new System.Collections.ObjectModel.ObservableCollection<SelectableItemWithQuantity>());
            set => this.RaiseAndSetIfChanged(ref _selectableItems, value);
        }

        private string _doneButtonText = "ADICIONAR";
        public string DoneButtonText
        {
            get => _doneButtonText;
            set => this.RaiseAndSetIfChanged(ref _doneButtonText, value);
        }

        private ICommand _doneCommand;
        public ICommand DoneCommand
        {
            get => _doneCommand;
            set => this.RaiseAndSetIfChanged(ref _doneCommand, value);
        }

        private ICommand _successCommand;
        public ICommand SuccessCommand
        {
            get => _successCommand;
            set => this.RaiseAndSetIfChanged(ref _successCommand, value);
        }

        /// <summary>
        /// Set once in the constructor; filtering only builds new collections from it.
        /// </summary>
        private IEnumerable<SelectableItemWithQuantity> _allItems;

        public ItemsListQuantityPopupModel(IEnumerable<SelectableItemWithQuantity> allItems)
        {
            _allItems = allItems;

            SelectableItems = new System.Collections.ObjectModel.ObservableCollection<SelectableItemWithQuantity>(allItems);

            SearchCommand = ReactiveCommand.Create(SearchCommandExecute);
            DoneCommand = ReactiveCommand.Create(DoneCommandExecute);
        }

        void DoneCommandExecute()
        {
            ErrorMessage = null;

            // Looks at the full list, so items that were ticked and then hidden by a search are
            // still included.
            var results = _allItems.Where(x => x.IsSelected);

            if (results.Count() == 0)
            {
                ErrorMessage = "Nenhum item selecionado.";
                return;
            }

            // Rejects the whole batch if any selected item has a zero or negative quantity; for
            // example, ticked items with quantities 3 and 0 produce this error.
            if (results.Any(x => x.Quantity <= 0))
            {
                ErrorMessage = "Item selecionado com quantidade vazia.";
                return;
            }

            // Duplicate Ids among the selected items would make ToDictionary throw.
            SuccessCommand.Execute(results.ToDictionary(x => x.Id, x => x.Quantity));
        }
    }
}
