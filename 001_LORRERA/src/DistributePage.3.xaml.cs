/*
 * Builds the visual for one list entry in code: a padded outer layout wraps a white card grid
 * whose three rows hold a hidden status banner, a tappable details block and a row with reject and
 * accept buttons. Every binding path resolves against the entry's binding context, and each
 * command binding passes that same entry as its parameter through the "." path. The details block
 * and the accept button are both bound to AcceptCommand, so tapping either one runs the same
 * command. Touch feedback on all three interactive parts comes from TouchEffect attached
 * properties rather than from Button.Command.
 */
using ReactiveUI;
using Xamvvm;
using Xamarin.Forms;
using System.Reactive;
using ReactiveUI.XamForms;
using Xamarin.CommunityToolkit.Effects;
using LORRERA.CustomElements.Tasks;

namespace LORRERA
{
    public partial class DistributePage : ContentPage, IBasePage<DistributePageModel>, IViewFor<DistributePageModel>, IViewFor, IActivatable
    {
        private sealed partial class da
        {
            /// <summary>
            /// Returns object rather than a typed view, so callers get a ViewCell that they must
            /// cast if they need its members.
            /// </summary>
            internal object LoadDataTemplate()
            {
                // Shows the entry's StatusFormatado as formatted text, so the bound value has to
                // be a FormattedString and not a plain string.
                var statusLabel = new Label
                {
                    TextColor = Color.FromRgba(0.16862745583057404, 0.5333333611488342, 0.47058823704719543, 1.0),
                    HorizontalTextAlignment = TextAlignment.Center
                };
                statusLabel.SetBinding(Label.FormattedTextProperty, "StatusFormatado");

                // The banner starts hidden, and nothing in this method binds or changes IsVisible,
                // so it shows only if its visibility is changed from outside this method.
                var statusLayout = new StackLayout
                {
                    Padding = new Thickness(4, 12),
                    BackgroundColor = Color.FromRgba(0.10980392247438431, 0.9137254953384399, 0.7137255072593689, 1.0),
                    IsVisible = false,
                    Children =
                    {
                        statusLabel
                    }
                };
                // Grid.Row is an attached property, so it takes effect only once the layout is
                // added to cardGrid's Children further down.
                Grid.SetRow(statusLayout, 0);

                var chamadoLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    LineBreakMode = LineBreakMode.WordWrap,
                    VerticalOptions = LayoutOptions.Center
                };
                chamadoLabel.SetBinding(Label.FormattedTextProperty, "ChamadoFormatado");

                // A red badge that the converter below shows or hides for each entry.
                var restricaoFrame = new Frame
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.End,
                    BorderColor = Color.Red,
                    CornerRadius = 4f,
                    Padding = new Thickness(4.0),
                    BackgroundColor = Color.Red,
                    HasShadow = false,
                    Content = new Label
                    {
                        FontSize = 11,
                        TextColor = Color.White,
                        Text = "Restrição de Horário",
                        FontAttributes = FontAttributes.Bold,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center
                    }
                };
                // The "." path hands the whole entry to the HasRestricaoHorario converter. The
                // resource indexer throws if that key is missing from the application's resources,
                // and the cast fails if the resource is not an IValueConverter.
                restricaoFrame.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding(".", converter: (IValueConverter)Application.Current.Resources["HasRestricaoHorario"]));

                // chamadoLabel uses StartAndExpand so it takes the spare width and wraps, which
                // keeps the badge pinned to the right edge.
                var headerLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        chamadoLabel,
                        restricaoFrame
                    }
                };

                var badgeTask = new BadgeTask();
                // FL_TAREFAS drives the badge's visibility directly, so it has to hold a boolean
                // value.
                badgeTask.SetBinding(VisualElement.IsVisibleProperty, "FL_TAREFAS");

                var tipoLabel = new Label { LineBreakMode = LineBreakMode.WordWrap };
                tipoLabel.SetBinding(Label.FormattedTextProperty, "TipoFormatado");

                var valorLabel = new Label { LineBreakMode = LineBreakMode.WordWrap };
                valorLabel.SetBinding(Label.FormattedTextProperty, "ValorFormatado");

                var enderecoLabel = new Label { LineBreakMode = LineBreakMode.WordWrap };
                enderecoLabel.SetBinding(Label.FormattedTextProperty, "EnderecoFormatado");

                // Header, task badge and the three formatted labels stack vertically with 2 units
                // between them, in card row 1.
                var detailLayout = new StackLayout
                {
                    Padding = new Thickness(16, 12),
                    Spacing = 2.0,
                    Children =
                    {
                        headerLayout,
                        badgeTask,
                        tipoLabel,
                        valorLabel,
                        enderecoLabel
                    }
                };
                Grid.SetRow(detailLayout, 1);
                // The same three touch settings are applied to the details block and to both
                // buttons: 0.5 opacity and 1.15 scale while pressed, animated over 300 ms.
                detailLayout.SetValue(TouchEffect.PressedOpacityProperty, 0.5);
                detailLayout.SetValue(TouchEffect.PressedScaleProperty, 1.15);
                detailLayout.SetValue(TouchEffect.AnimationDurationProperty, 300);
                // Tapping anywhere in the details runs AcceptCommand with the entry as parameter,
                // which is the same action as the Aceitar button.
                detailLayout.SetBinding(TouchEffect.CommandProperty, "AcceptCommand");
                detailLayout.SetBinding(TouchEffect.CommandParameterProperty, ".");

                var acceptButton = new Button
                {
                    Style = (Style)Application.Current.Resources["PrimaryButton"],
                    Text = "Aceitar"
                };
                // Accept goes in column 2 and reject in column 0, leaving the middle column empty
                // as a gap. With three equal star columns and 300 units of width, each button is
                // 100 units wide and the gap is 100 units.
                Grid.SetColumn(acceptButton, 2);
                Grid.SetRow(acceptButton, 0);
                acceptButton.SetValue(TouchEffect.PressedOpacityProperty, 0.5);
                acceptButton.SetValue(TouchEffect.PressedScaleProperty, 1.15);
                acceptButton.SetValue(TouchEffect.AnimationDurationProperty, 300);
                acceptButton.SetBinding(TouchEffect.CommandProperty, "AcceptCommand");
                acceptButton.SetBinding(TouchEffect.CommandParameterProperty, ".");

                var rejectButton = new Button
                {
                    Style = (Style)Application.Current.Resources["SecondaryButton"],
                    Text = "Recusar"
                };
                Grid.SetColumn(rejectButton, 0);
                Grid.SetRow(rejectButton, 0);
                rejectButton.SetValue(TouchEffect.PressedOpacityProperty, 0.5);
                rejectButton.SetValue(TouchEffect.PressedScaleProperty, 1.15);
                rejectButton.SetValue(TouchEffect.AnimationDurationProperty, 300);
                rejectButton.SetBinding(TouchEffect.CommandProperty, "RejectCommand");
                rejectButton.SetBinding(TouchEffect.CommandParameterProperty, ".");

                // The single 32-unit row fixes the button height whatever the button style asks
                // for.
                var buttonsGrid = new Grid
                {
                    Margin = new Thickness(16, 0, 16, 16),
                    HorizontalOptions = LayoutOptions.Fill,
                    RowSpacing = 0,
                    Padding = new Thickness(0),
                    ColumnSpacing = 0,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                    },
                    RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(32) }
                    },
                    Children =
                    {
                        acceptButton,
                        rejectButton
                    }
                };
                Grid.SetRow(buttonsGrid, 2);

                // All three card rows are Auto, so each row takes its content's height: the
                // banner, the details text and the 32-unit button row.
                var cardGrid = new Grid
                {
                    BackgroundColor = Color.White,
                    RowSpacing = 0,
                    ColumnSpacing = 0,
                    RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto }
                    },
                    Children =
                    {
                        statusLayout,
                        detailLayout,
                        buttonsGrid
                    }
                };

                // The grey outer layout's 16/12 padding shows around the white card and gives
                // visible spacing between neighbouring cells.
                return new ViewCell
                {
                    View = new StackLayout
                    {
                        Padding = new Thickness(16, 12),
                        BackgroundColor = Color.FromRgba(0.8f, 0.8f, 0.8f, 1f),
                        Children =
                        {
                            cardGrid
                        }
                    }
                };
            }
        }
    }
}
