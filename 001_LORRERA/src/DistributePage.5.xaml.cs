/*
 * Builds, in code, the row shown for each chamado in a list: a ViewCell whose controls are bound
 * by property name to the item it displays. A grey StackLayout wraps a white four-row Grid. Its
 * rows hold a red banner with the SLA time, a status strip, a tappable details block and a row of
 * reject and accept buttons. Both the details block and the accept button send the item itself to
 * the item's AcceptCommand. Styles and the restriction converter come from resources that
 * FindTemplateResource looks up first on the page and then on the application.
 */
using ReactiveUI;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Xamvvm;

using xct = Xamarin.CommunityToolkit.Effects;

namespace LORRERA
{
	public partial class DistributePage : ContentPage, IBasePage<DistributePageModel>, IViewFor<DistributePageModel>
	{
		
        // Load the datatemplate for each chamado.  
        internal object LoadDataTemplate()
        {            
            // Each call creates a fresh cell and control tree, so no controls are shared between
            // rows. Every binding path below is resolved against whatever BindingContext the list
            // later gives the cell.
            var viewCell = new ViewCell();
            var layout = new StackLayout
            {
                BackgroundColor = new Color(0.8, 0.8, 0.8, 1),
                Padding = new Thickness(16, 12),
            };

            // All four rows are Auto height, so a row whose content is hidden or empty takes no
            // space; each child is placed by Grid.SetRow before it is added.
            var chamadoFrame = new Grid
            {
                BackgroundColor = Color.White,
                RowSpacing = 0,
                ColumnSpacing = 0,
                RowDefinitions =
                {
                    // [0]: Time
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                    // [1]: Status
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                    // [2]: info
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
                    // [3]: buttons
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) }
                },
            };

            // The horizontal stack puts the fixed "CHAMADO EMERGENCIAL" caption first, and the
            // bound time label is appended to its right further down.
            var timeStack = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(0, 4),
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new Label
                    {
                        // White text stays readable on the red Frame that this stack is placed
                        // into below.
                        TextColor = Color.White,
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        FontAttributes = FontAttributes.Bold,
                        Text = "CHAMADO EMERGENCIAL"
                    },
                }
            };

            var timeLabel = new Label
            {
                TextColor = Color.White,
            };
            // The text comes already formatted from the item's TempoSLAFormatado property; nothing
            // here formats the time.
            timeLabel.SetBinding(Label.TextProperty, "TempoSLAFormatado");
            timeStack.Children.Add(timeLabel);

            var timeFrame = new Frame()
            {
                HasShadow = false,
                BackgroundColor = Color.Red,
                Padding = new Thickness(0, 8),
                Content = timeStack
            };
            Grid.SetRow(timeFrame, 0);

            chamadoFrame.Children.Add(timeFrame);

            // The status is bound to FormattedText rather than Text, so the item supplies spans
            // that can carry their own styling.
            var statusLabel = new Label
            {
                TextColor = Color.FromRgba(43, 136, 120, 255),
                HorizontalTextAlignment = TextAlignment.Center
            };
            statusLabel.SetBinding(Label.FormattedTextProperty, "StatusFormatado");

            // With IsVisible false and an Auto row, the status strip takes no height, and nothing
            // in this method changes that.
            var frameContent = new StackLayout
            {
                Padding = new Thickness(4, 12),
                BackgroundColor = Color.FromRgba(28, 233, 182, 255),

                // esconde inicialmente
                IsVisible = false,
                Children =
                        {
                            statusLabel
                        }
            };
            Grid.SetRow(frameContent, 1);

            chamadoFrame.Children.Add(frameContent);

            // The whole details area is itself a tap target, not only the accept button below.
            var actionStack = new StackLayout()
            {
                Padding = new Thickness(16, 12),
                Spacing = 2
            };
            Grid.SetRow(actionStack, 2);
            actionStack.SetBinding(xct.TouchEffect.CommandProperty, "AcceptCommand");
            // The "." path passes the bound item itself as the command parameter, so AcceptCommand
            // receives the chamado that was tapped.
            actionStack.SetBinding(xct.TouchEffect.CommandParameterProperty, ".");
            // Press feedback is 0.5 opacity and 1.15 scale over a duration of 300. The explicit
            // casts give the double values that the opacity and scale properties hold.
            actionStack.SetValue(xct.TouchEffect.PressedOpacityProperty, (double)0.5);
            actionStack.SetValue(xct.TouchEffect.PressedScaleProperty, (double)1.15);
            actionStack.SetValue(xct.TouchEffect.AnimationDurationProperty, 300);

            // The chamado text expands to fill the row, while the restriction badge stays at the
            // end and only as wide as its label.
            var detalhesStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
            };

            var chamadoLabel = new Label
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalOptions = LayoutOptions.Center
            };
            // WordWrap together with StartAndExpand lets long chamado text wrap instead of pushing
            // the badge off the row.
            chamadoLabel.SetBinding(Label.FormattedTextProperty, "ChamadoFormatado");
            detalhesStack.Children.Add(chamadoLabel);

            var blockHorarioFrame = new Frame
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                BorderColor = Color.Red,
                CornerRadius = 4,
                Padding = new Thickness(4),
                BackgroundColor = Color.Red,
                HasShadow = false,
                Content = new Label
                {
                    FontSize = 11,
                    TextColor = Color.White,
                    Text = "Restrição de Horário",
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                }
            };
            // Visible only if the chamado is restricted.
            blockHorarioFrame.SetBinding(VisualElement.IsVisibleProperty,
                new Binding(".", converter: (IValueConverter)FindTemplateResource("HasRestricaoHorario")));

            // The "." path hands the whole item to the converter, so it decides visibility from
            // any of the item's properties. If the resource key is missing, the converter is null.
            detalhesStack.Children.Add(blockHorarioFrame);

            actionStack.Children.Add(detalhesStack);

            // The task badge shows or hides through the FL_TAREFAS value on the item.
            var badgeTask = new CustomElements.Tasks.BadgeTask();
            badgeTask.SetBinding(VisualElement.IsVisibleProperty, "FL_TAREFAS");
            actionStack.Children.Add(badgeTask);

            var valorLabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap
            };
            valorLabel.SetBinding(Label.FormattedTextProperty, "ValorFormatado");
            actionStack.Children.Add(valorLabel);

            var enderecoLabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap
            };
            enderecoLabel.SetBinding(Label.FormattedTextProperty, "EnderecoFormatado");
            actionStack.Children.Add(enderecoLabel);

            var tipoLabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap
            };
            tipoLabel.SetBinding(Label.FormattedTextProperty, "TipoFormatado");
            actionStack.Children.Add(tipoLabel);

            chamadoFrame.Children.Add(actionStack);

            // Three equal star columns with the buttons in the outer two leave the middle column
            // empty. On a 300-wide grid, each button gets 100 with a 100 gap between them, in a
            // fixed 32-high row.
            var buttonsStack = new Grid
            {
                Margin = new Thickness(16, 0, 16, 16),
                HorizontalOptions = LayoutOptions.Fill,
                RowSpacing = 0,
                Padding = new Thickness(0),
                ColumnSpacing = 0,
                ColumnDefinitions =
                                {
                                    new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star) },
                                    new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star) },
                                    new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star) }
                                },
                RowDefinitions =
                                {
                                    new RowDefinition{ Height = new GridLength(32) },
                                }
            };
            Grid.SetRow(buttonsStack, 3);

            // If "PrimaryButton" is found in neither resource dictionary, the cast yields null and
            // the button keeps its default style.
            var acceptButton = new Button()
            {
                Style = (Style)FindTemplateResource("PrimaryButton"),
                Text = "Aceitar",
            };
            Grid.SetColumn(acceptButton, 2);
            Grid.SetRow(acceptButton, 0);
            acceptButton.SetValue(xct.TouchEffect.PressedOpacityProperty, (double)0.5);
            acceptButton.SetValue(xct.TouchEffect.PressedScaleProperty, (double)1.15);
            acceptButton.SetValue(xct.TouchEffect.AnimationDurationProperty, 300);
            // The accept button runs its command through the TouchEffect binding with the same
            // item parameter as the details area, so both reach one command.
            acceptButton.SetBinding(xct.TouchEffect.CommandProperty, "AcceptCommand");
            acceptButton.SetBinding(xct.TouchEffect.CommandParameterProperty, ".");
            buttonsStack.Children.Add(acceptButton);

            // Reject sits in column 0 on the left and accept in column 2 on the right.
            var rejectButton = new Button()
            {
                Style = (Style)FindTemplateResource("SecondaryButton"),
                Text = "Recusar",
            };
            Grid.SetColumn(rejectButton, 0);
            Grid.SetRow(rejectButton, 0);
            rejectButton.SetValue(xct.TouchEffect.PressedOpacityProperty, (double)0.5);
            rejectButton.SetValue(xct.TouchEffect.PressedScaleProperty, (double)1.15);
            rejectButton.SetValue(xct.TouchEffect.AnimationDurationProperty, 300);
            // RejectCommand is looked up on the bound item in the same way as AcceptCommand.
            rejectButton.SetBinding(xct.TouchEffect.CommandProperty, "RejectCommand");
            rejectButton.SetBinding(xct.TouchEffect.CommandParameterProperty, ".");
            buttonsStack.Children.Add(rejectButton);

            chamadoFrame.Children.Add(buttonsStack);

            layout.Children.Add(chamadoFrame);
            // The grey outer layout with 16 by 12 padding is what shows between neighbouring
            // cards.
            viewCell.View = layout;
            return viewCell;            
        }

        // Looks a resource up in the page first, then in the application.
        private object FindTemplateResource(string key)
        {
            object value;
            // The page dictionary is checked first, so a page-level key overrides an
            // application-level one with the same name.
            if (Resources != null && Resources.TryGetValue(key, out value))
                return value;
            // The null checks let the lookup run when there is no current Application or no
            // dictionary, falling through to null instead of throwing.
            if (Application.Current != null && Application.Current.Resources != null
                && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            // Callers cast this result directly, so a missing key turns into a null style or
            // converter rather than an exception.
            return null;
        }
	}
}
