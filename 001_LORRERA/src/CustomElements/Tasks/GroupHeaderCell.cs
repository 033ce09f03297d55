/*
 * Builds a group header row in code, 40 high: a grey grid with a rounded count badge in a narrow
 * first column and the group name in bold in a wide second column. Both labels bind by path to the
 * row's BindingContext, which must expose Count and Key, as a grouping does.
 */
using Xamarin.Forms;
using XFCurvedCornersLabelControl;

namespace LORRERA.CustomElements.Tasks
{
    /// <summary>
    /// The header of a group in the distribute list (DistributePage.xaml): the group's count in a
    /// badge, then its name. Built as DistributePage.6's group header template.
    /// </summary>
    public class GroupHeaderCell : ViewCell
    {
        public GroupHeaderCell()
        {
            // Keep this Height in step with the grid's HeightRequest of 40.
            Height = 40;

            // The grid's HeightRequest and the cell's Height above are both 40, so the row and its
            // content stay the same size.
            var grid = new Grid
            {
                HeightRequest = 40,
                BackgroundColor = Color.FromRgb(231, 231, 231)
            };
            // The badge column is fixed at 30, so a count with many digits has only that width;
            // the name column takes the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var stackLayout = new StackLayout
            {
                Padding = new Thickness(6, 0, 0, 0),
                Spacing = 0,
                Margin = new Thickness(0),
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(stackLayout, 0);

            var countLabel = new CurvedCornersLabel
            {
                FontSize = 16,
                CurvedCornerRadius = 8,
                CurvedBackgroundColor = Color.FromRgb(28, 233, 182),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black
            };
            // Bound by path name only, so any context with a Count property works; without one,
            // the badge stays blank.
            countLabel.SetBinding(Label.TextProperty, "Count");
            stackLayout.Children.Add(countLabel);
            grid.Children.Add(stackLayout);

            var keyLabel = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Black,
                FontSize = 16
            };
            Grid.SetColumn(keyLabel, 1);
            keyLabel.SetBinding(Label.TextProperty, "Key");
            grid.Children.Add(keyLabel);

            View = grid;
        }
    }
}
