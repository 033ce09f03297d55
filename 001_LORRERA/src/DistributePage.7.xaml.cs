/*
 * Builds, in code, the template for each row of a list: a ViewCell whose view is a four-row grid
 * wrapped in a padded gray stack. From top to bottom, the grid holds a fixed status banner, a
 * hidden message bar, a tappable block of detail labels, and an action bar with accept and reject
 * controls. The detail labels and both commands are bound by property name to the row's binding
 * context. That object must therefore expose the formatted text properties, AcceptCommand and
 * RejectCommand. The restriction badge's visibility comes from a converter looked up first in page
 * resources and then in application resources.
 */
using ReactiveUI;
using Xamarin.CommunityToolkit.Effects;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    public partial class DistributePage : ContentPage, IBasePage<DistributePageModel>, IViewFor<DistributePageModel>, IViewFor, IActivatable
    {
        /// <summary>
        /// The delegate runs each time the list creates a cell, so every control below is new for
        /// each cell and takes its values from that cell's binding context, not from the page's.
        /// </summary>
        public DataTemplate LoadDataTemplate()
        {
            return new DataTemplate(() =>
            {
                // All four rows size to their content, and RowSpacing is 0, so the card's height
                // follows whatever its children measure.
                RowDefinition row1 = new RowDefinition { Height = GridLength.Auto };
                RowDefinition row2 = new RowDefinition { Height = GridLength.Auto };
                RowDefinition row3 = new RowDefinition { Height = GridLength.Auto };
                RowDefinition row4 = new RowDefinition { Height = GridLength.Auto };

                Grid gridPrincipal = new Grid()
                {
                    BackgroundColor = Color.White,
                    RowSpacing = 0,
                    ColumnSpacing = 0,
                    RowDefinitions = { row1, row2, row3, row4 }
                };

                // pageAux wraps the white grid, so its 16 by 12 padding and gray background show
                // as a border around each card.
                StackLayout pageAux = new StackLayout()
                {
                    Padding = new Thickness(16, 12),
                    BackgroundColor = new Color(0.8f, 0.8f, 0.8f),
                };


                Frame frameStatus = new Frame()
                {
                    HasShadow = false,
                    BackgroundColor = Color.Aqua,
                    Padding = new Thickness(0, 8),
                    Content = new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        Children =
                        {
                            new Label()
                            {
                                Text = "EM NEGOCIAÇÃO",
                            }
                        }
                    }
                };
                // Row 0 is the status banner; its text is a constant, so it is the same on every
                // row whatever the data.
                Grid.SetRow(frameStatus, 0);
                gridPrincipal.Children.Add(frameStatus);


                // Mensagem is created hidden, and nothing here shows it; its label still binds
                // StatusFormatado, so the text is in place if IsVisible is turned on.
                StackLayout Mensagem = new StackLayout()
                {
                    Padding = new Thickness(4, 12),
                    BackgroundColor = new Color(0.109804f, 0.913725f, 0.713725f),
                    IsVisible = false

                };
                Grid.SetRow(Mensagem, 1);

                Label labelStatus = new Label
                {
                    TextColor = Color.FromRgb(43, 136, 120),
                    HorizontalTextAlignment = TextAlignment.Center,
                };
                labelStatus.SetBinding(Label.FormattedTextProperty, "StatusFormatado");
                Mensagem.Children.Add(labelStatus);

                gridPrincipal.Children.Add(Mensagem);

                StackLayout stackItens = new StackLayout()
                {
                    Spacing = 2,
                    Padding = new Thickness(16, 12)
                };
                Grid.SetRow(stackItens, 2);
                // With TouchEffect on the whole detail stack, a tap anywhere on the details runs
                // AcceptCommand, just like the accept button. While pressed, the stack fades to
                // 0.5 opacity and scales to 1.15, animated over 300 ms.
                stackItens.SetValue(TouchEffect.PressedOpacityProperty, 0.5);
                stackItens.SetValue(TouchEffect.PressedScaleProperty, 1.15);
                stackItens.SetValue(TouchEffect.AnimationDurationProperty, 300);
                stackItens.SetBinding(TouchEffect.CommandProperty, "AcceptCommand");
                // The "." path binds the parameter to the binding context itself, so the command
                // receives the whole row item rather than one of its properties.
                stackItens.SetBinding(TouchEffect.CommandParameterProperty, ".");


                Label labelChamado = new Label()
                {
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    LineBreakMode = LineBreakMode.WordWrap,
                    VerticalOptions = LayoutOptions.Center
                };
                labelChamado.SetBinding(Label.FormattedTextProperty, "ChamadoFormatado");

                // itemChamado places the ticket label and the restriction badge side by side; the
                // label expands and wraps, which keeps the End-aligned badge at the right edge.
                StackLayout itemChamado = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Children = {
                        labelChamado
                    }
                };

                Frame FrameRestricao = new Frame()
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.End,
                    BorderColor = Color.Red,
                    CornerRadius = 4,
                    Padding = 4,
                    BackgroundColor = Color.Red,
                    HasShadow = false,
                    Content = new Label()
                    {
                        FontSize = 11,
                        TextColor = Color.White,
                        Text = "Restrição de Horário",
                        FontAttributes = Xamarin.Forms.FontAttributes.Bold,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center
                    }
                };

                // The page's own Resources are tried first; if the key is absent there, the
                // Application indexer is used, which throws KeyNotFoundException when neither
                // dictionary has it.
                Resources.TryGetValue("HasRestricaoHorario", out object restricaoConverter);
                if (restricaoConverter == null)
                    restricaoConverter = Application.Current.Resources["HasRestricaoHorario"];
                // The cast requires the resource to implement IValueConverter; with path "." the
                // converter receives the whole item and returns the badge's visibility.
                FrameRestricao.SetBinding(VisualElement.IsVisibleProperty, new Binding(".", converter: (IValueConverter)restricaoConverter));

                itemChamado.Children.Add(FrameRestricao);

                stackItens.Children.Add(itemChamado);

                Label labelValor = new Label
                {
                    LineBreakMode = LineBreakMode.WordWrap
                };
                labelValor.SetBinding(Label.FormattedTextProperty, "ValorFormatado");
                stackItens.Children.Add(labelValor);

                Label labelEndereco = new Label
                {
                    LineBreakMode = LineBreakMode.WordWrap
                };
                labelEndereco.SetBinding(Label.FormattedTextProperty, "EnderecoFormatado");
                stackItens.Children.Add(labelEndereco);

                Label labelTipo = new Label()
                {
                    LineBreakMode = LineBreakMode.WordWrap
                };
                labelTipo.SetBinding(Label.FormattedTextProperty, "TipoFormatado");
                stackItens.Children.Add(labelTipo);

                gridPrincipal.Children.Add(stackItens);


                // There are three equal star columns: accept sits in column 0 and reject in column
                // 2, leaving column 1 empty as a gap. The single 40-unit row matches the
                // HeightRequest of both controls.
                Grid wrapAction = new Grid()
                {
                    RowDefinitions = { new RowDefinition { Height = new GridLength(40) } },
                    HorizontalOptions = LayoutOptions.Fill,
                    Padding = new Thickness(0, 0, 0, 0),
                    ColumnSpacing = 0,
                    RowSpacing = 0,
                    Margin = new Thickness(16, 0, 16, 16),
                    ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, }
                };
                Grid.SetRow(wrapAction, 3);


                Button buttonAccept = new Button()
                {
                    AutomationId = "ButtonSubmit",
                    Style = (Style)Application.Current.Resources["DefaultButton"],
                    Text = "ACEITAR!",
                    HeightRequest = 40,
                    CornerRadius = 0,
                    FontSize = 14,
                    FontAttributes = Xamarin.Forms.FontAttributes.Bold,
                    BorderColor = Color.Black,
                    BorderWidth = 0d
                };
                // The button's action is wired only through TouchEffect, not Button.Command, so it
                // shares the same press animation and the same AcceptCommand and item parameter as
                // the detail stack.
                buttonAccept.SetValue(TouchEffect.PressedOpacityProperty, 0.5);
                buttonAccept.SetValue(TouchEffect.PressedScaleProperty, 1.15);
                buttonAccept.SetValue(TouchEffect.AnimationDurationProperty, 300);
                buttonAccept.SetBinding(TouchEffect.CommandProperty, "AcceptCommand");
                buttonAccept.SetBinding(TouchEffect.CommandParameterProperty, ".");

                StackLayout leftActionWrap = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children =
                    {
                        buttonAccept
                    }
                };
                // Because leftActionWrap is Start-aligned, the button keeps its natural width
                // inside column 0 instead of stretching across the third.
                Grid.SetColumn(leftActionWrap, 0);
                Grid.SetRow(leftActionWrap, 0);

                wrapAction.Children.Add(leftActionWrap);

                // The reject control is a plain Label made tappable by TouchEffect below. Its
                // AutomationId is the name UI tests will use, whatever its text says.
                var LabelReject = new Label
                {
                    StyleId = "LabelReject",
                    AutomationId = "ButtonForgotPassword",
                    TextColor = Color.Red,
                    FontAttributes = Xamarin.Forms.FontAttributes.Bold,
                    Text = "RECUSAR",
                    FontSize = 14,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    HeightRequest = 40,

                };
                Grid.SetColumn(LabelReject, 2);
                Grid.SetRow(LabelReject, 0);
                LabelReject.SetValue(TouchEffect.PressedOpacityProperty, 0.5);
                LabelReject.SetValue(TouchEffect.PressedScaleProperty, 1.15);
                LabelReject.SetValue(TouchEffect.AnimationDurationProperty, 300);
                // RejectCommand receives the same whole row item as AcceptCommand does, so both
                // handlers can tell which entry was acted on.
                LabelReject.SetBinding(TouchEffect.CommandProperty, "RejectCommand");
                LabelReject.SetBinding(TouchEffect.CommandParameterProperty, ".");

                wrapAction.Children.Add(LabelReject);

                gridPrincipal.Children.Add(wrapAction);

                // gridPrincipal must be added to pageAux before the cell is built, because the
                // ViewCell takes pageAux as its root view and shows only what that tree contains.
                pageAux.Children.Add(gridPrincipal);

                return new ViewCell
                {
                    View = pageAux
                };
            });
        }
    }
}
