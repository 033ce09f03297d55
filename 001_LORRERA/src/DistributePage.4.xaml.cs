/*
 * Code-behind for the distribution page. The constructor only loads the XAML, and
 * CreateDistributeItemCell builds in code the list cell for one item. The cell is a gray padded
 * strip around a white card with two auto-height rows: a fixed green banner on top and a details
 * stack below. Every text and visibility in the details is bound by property name to the cell's
 * BindingContext. The item must therefore expose formatted-text properties for the call, value,
 * address and type, plus a flag for the task badge.
 */
using ReactiveUI;
using LORRERA.CustomElements.Tasks;
using Xamarin.CommunityToolkit.Converters;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    public partial class DistributePage : ContentPage, IBasePage<DistributePageModel>, IViewFor<DistributePageModel>, IViewFor, IActivatable
    {
        public DistributePage()
        {
            this.InitializeComponent();

        }

        /// <summary>
        /// Each call returns a new cell with its own controls; the converter object is the only
        /// thing shared between cells.
        /// </summary>
        private ViewCell CreateDistributeItemCell()
        {
            var negotiationLabel = new Label
            {
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                Text = "EM NEGOCIAÇÃO"
            };

            var negotiationStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            negotiationStack.Children.Add(negotiationLabel);

            var negotiationFrame = new Frame
            {
                HasShadow = false,
                BackgroundColor = Color.FromHex("#1CE9B6"),
                CornerRadius = 0,
                Padding = new Thickness(0, 8),
                Content = negotiationStack
            };
            // The row is set before the frame is added to the grid. No column is set, so both
            // children sit in column 0.
            Grid.SetRow(negotiationFrame, 0);

            var callLabel = new Label
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalOptions = LayoutOptions.Center
            };
            // Binding paths resolve against each cell's BindingContext at runtime. A missing
            // property leaves the label empty and throws no exception.
            callLabel.SetBinding(Label.FormattedTextProperty, "ChamadoFormatado");

            // Looks for the converter in the page's own resources first, then in the
            // application's. The application indexer throws KeyNotFoundException if neither has
            // the key, and the cast throws if the resource is not an IValueConverter.
            var restrictionConverter = (IValueConverter)(Resources.TryGetValue("HasRestricaoHorario", out var converter)
                ? converter
                : Application.Current.Resources["HasRestricaoHorario"]);

            var restrictionLabel = new Label
            {
                FontSize = 11,
                TextColor = Color.White,
                Text = "Restrição de Horário",
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            var restrictionFrame = new Frame
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                BorderColor = Color.Red,
                CornerRadius = 4,
                Padding = new Thickness(4),
                BackgroundColor = Color.Red,
                HasShadow = false,
                Content = restrictionLabel
            };
            // Path "." passes the whole item to the converter, and the converter's result decides
            // whether the red badge shows.
            restrictionFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding(".", converter: restrictionConverter));

            var callStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            callStack.Children.Add(callLabel);
            callStack.Children.Add(restrictionFrame);

            var taskBadge = new BadgeTask();
            // Visibility follows the item's FL_TAREFAS value directly, with no converter.
            taskBadge.SetBinding(VisualElement.IsVisibleProperty, "FL_TAREFAS");

            var valueLabel = new Label { LineBreakMode = LineBreakMode.WordWrap };
            valueLabel.SetBinding(Label.FormattedTextProperty, "ValorFormatado");

            var addressLabel = new Label { LineBreakMode = LineBreakMode.WordWrap };
            addressLabel.SetBinding(Label.FormattedTextProperty, "EnderecoFormatado");

            var typeLabel = new Label { LineBreakMode = LineBreakMode.WordWrap };
            typeLabel.SetBinding(Label.FormattedTextProperty, "TipoFormatado");

            var detailsStack = new StackLayout
            {
                Padding = new Thickness(16, 12),
                Spacing = 2
            };
            // Row 1 puts the details below the banner frame in row 0.
            Grid.SetRow(detailsStack, 1);
            detailsStack.Children.Add(callStack);
            detailsStack.Children.Add(taskBadge);
            detailsStack.Children.Add(valueLabel);
            detailsStack.Children.Add(addressLabel);
            detailsStack.Children.Add(typeLabel);

            var cardGrid = new Grid
            {
                BackgroundColor = Color.White,
                RowSpacing = 0,
                ColumnSpacing = 0
            };
            // Both rows are auto-sized, so the banner and the details each take only their own
            // height.
            cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            cardGrid.Children.Add(negotiationFrame);
            cardGrid.Children.Add(detailsStack);

            // Gray padding around the white card sets each item apart in the list.
            var cellStack = new StackLayout
            {
                Padding = new Thickness(16, 12),
                BackgroundColor = Color.FromHex("#CCCCCC")
            };
            cellStack.Children.Add(cardGrid);

            return new ViewCell { View = cellStack };
        }
    }
}
