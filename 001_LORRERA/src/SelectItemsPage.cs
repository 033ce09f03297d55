/*
 * Builds the item-selection popup entirely in code and ties every control to SelectItemsPageModel
 * through binding paths, so the page holds no state of its own. The list has one row per
 * SelectableItemWithQuantity, showing its name and a QuantitySelectorView bound to Quantity. Save
 * runs SaveCommand and delete runs RemoveCommand, and both buttons take their captions from the
 * model.
 */
using DorvoLio.Converters;
using LORRERA.Models;
using LORRERA.Views;
using ReactiveUI;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    /// <summary>
    /// The page for SelectItemsPageModel, shown as a popup: the title, the items with their
    /// quantities, and the save button, plus the delete button when the caller gave a
    /// DeleteCommand.
    /// </summary>
    public class SelectItemsPage : PopupPage, IBasePage<SelectItemsPageModel>
    {
        /// <summary>
        /// An explicit auto-property for IViewFor; nothing here links it to BindingContext.
        /// </summary>
        object IViewFor.ViewModel { get; set; }

        public SelectItemsPage()
        {
            var title = new Label { FontSize = 16, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };
            title.SetBinding(Label.TextProperty, nameof(SelectItemsPageModel.AddiotionalTitle));

            var items = new ListView
            {
                SelectionMode = ListViewSelectionMode.None,
                RowHeight = 60,
                ItemTemplate = new DataTemplate(() =>
                {
                    var name = new Label { VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.StartAndExpand };
                    name.SetBinding(Label.TextProperty, nameof(SelectableItemWithQuantity.Name));
                    var quantity = new QuantitySelectorView();
                    quantity.SetBinding(QuantitySelectorView.QuantityProperty, nameof(SelectableItemWithQuantity.Quantity));
                    return new ViewCell { View = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { name, quantity } } };
                })
            };
            // The model builds Items on its first read, so this binding is what creates the rows
            // once the context is set.
            items.SetBinding(ListView.ItemsSourceProperty, nameof(SelectItemsPageModel.Items));

            var save = new Button();
            save.SetBinding(Button.TextProperty, nameof(SelectItemsPageModel.SuccessText));
            save.SetBinding(Button.CommandProperty, nameof(SelectItemsPageModel.SaveCommand));

            var delete = new Button();
            delete.SetBinding(Button.TextProperty, nameof(SelectItemsPageModel.DeleteButtonText));
            delete.SetBinding(Button.CommandProperty, nameof(SelectItemsPageModel.RemoveCommand));
            // Visibility follows the caller's DeleteCommand while the click runs RemoveCommand,
            // which forwards to it, so the button appears only when there is a command to forward
            // to.
            delete.SetBinding(IsVisibleProperty, nameof(SelectItemsPageModel.DeleteCommand), converter: new NotNullBoolConverter());

            Content = new StackLayout
            {
                BackgroundColor = Color.White,
                Padding = 10,
                Margin = 10,
                VerticalOptions = LayoutOptions.Center,
                Children = { title, items, save, delete }
            };
        }
    }
}
