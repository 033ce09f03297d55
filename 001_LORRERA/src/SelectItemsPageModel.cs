using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using LORRERA.Models;
using ReactiveUI;

namespace LORRERA
{
    /// <summary>
    /// Choosing items with quantities on a page of their own (UpdateStatusPageModel's tasks and
    /// materials). Each source row is [id, name, quantity] as text. Save hands SaveCommandPage the
    /// chosen items as a Dictionary&lt;int, int&gt; of id to quantity; delete hands DeleteCommand the
    /// same for InitialSelectedItem.
    /// </summary>
    public class SelectItemsPageModel : LORRERAPageModel
    {
        // Set by the callers; nothing here reads them.
        public bool ForceRealoadExternal { get; set; }
        public bool foo { get; set; }

        /// <summary>The items being edited, shown at their quantity; null when adding.</summary>
        public ObservableCollection<IList<string>> ItemsSource { get; set; }
        /// <summary>
        /// The items to choose from, shown unchosen unless one is InitialSelectedItem, which shows
        /// at its own quantity.
        /// </summary>
        public List<string[]> AllItemsSource { get; set; }
        public string[] InitialSelectedItem { get; set; }

        public string AddiotionalTitle { get; set; }
        public string SuccessText { get; set; }
        public string DeleteButtonText { get; set; }
        public ICommand SaveCommandPage { get; set; }
        public ICommand DeleteCommand { get; set; }

        public ICommand SaveCommand { get; }
        public ICommand RemoveCommand { get; }

        IList<SelectableItemWithQuantity> _Items;
        /// <summary>
        /// The rows of ItemsSource when given, else of AllItemsSource; made on first read, once the
        /// caller has set the sources and shown the page.
        /// </summary>
        public IList<SelectableItemWithQuantity> Items => _Items ?? (_Items =
            (ItemsSource?.Select(x => Row(x, x[2]))
             ?? AllItemsSource?.Select(x => Row(x, x[0] == InitialSelectedItem?[0] ? InitialSelectedItem[2] : "0"))
             ?? Enumerable.Empty<SelectableItemWithQuantity>()).ToList());

        public SelectItemsPageModel()
        {
            // With nothing chosen, save does nothing.
            SaveCommand = ReactiveCommand.Create(() =>
            {
                var chosen = Items.Where(x => x.Quantity > 0).ToDictionary(x => x.Id, x => x.Quantity);
                if (chosen.Count > 0)
                    SaveCommandPage?.Execute(chosen);
            });
            RemoveCommand = ReactiveCommand.Create(() =>
                DeleteCommand?.Execute(new Dictionary<int, int> { [int.Parse(InitialSelectedItem[0])] = int.Parse(InitialSelectedItem[2]) }));
        }

        static SelectableItemWithQuantity Row(IList<string> row, string quantity) =>
            new SelectableItemWithQuantity { Id = int.Parse(row[0]), Name = row[1], Quantity = int.Parse(quantity) };
    }
}
