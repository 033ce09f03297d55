using DorvoLio.Converters;
using LORRERA.API;
using LORRERA.CustomElements.Tasks;
using LORRERA.Services.Responses;
using Xamarin.CommunityToolkit.Effects;
using Xamarin.Forms;

namespace LORRERA
{
    /// <summary>
    /// The card of one call in the distribute list (DistributePage.xaml). The page's three templates
    /// all use this cell, so the card follows the call the same way the page's CellSelector does:
    /// under negotiation first, then emergency, else to distribute. The cards are the builders of
    /// DistributePage.3 ("a distribuir"), .4 ("em negociação") and .5 ("emergencial").
    /// </summary>
    public class ChamadoAbertoViewCell : ViewCell
    {
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (!(BindingContext is VisitaPrestador visita))
                return;
            if (visita.ID_STATUS_MOBILE == StatusMobile.EM_NEGOCIACAO)
                View = EmNegociacao();
            else if (FeatureFlags.Current.Emergencial && visita.TIPO_VISITA?.FL_EMERGENCIAL == 1)
                View = Emergencial();
            else
                View = ADistribuir();
        }

        // Visible only when the call has a time restriction; the page declares this converter as HasRestricaoHorario.
        static Frame RestricaoFrame()
        {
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
            restricaoFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding(".", converter: new HasRestricaoHorarioConverter()));
            return restricaoFrame;
        }

        static void Press(View view, string command)
        {
            view.SetValue(TouchEffect.PressedOpacityProperty, 0.5);
            view.SetValue(TouchEffect.PressedScaleProperty, 1.15);
            view.SetValue(TouchEffect.AnimationDurationProperty, 300);
            // The commands are the call's own (DistributePageModel hands them to each call), with
            // the call itself as the parameter.
            view.SetBinding(TouchEffect.CommandProperty, command);
            view.SetBinding(TouchEffect.CommandParameterProperty, ".");
        }

        /// <summary>
        /// The call details (number, tasks badge, type, value, address) in a padded stack.
        /// </summary>
        static StackLayout Detalhes()
        {
            var chamadoLabel = new Label
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalOptions = LayoutOptions.Center
            };
            chamadoLabel.SetBinding(Label.FormattedTextProperty, "ChamadoFormatado");

            var headerLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Children = { chamadoLabel, RestricaoFrame() }
            };

            var badgeTask = new BadgeTask();
            badgeTask.SetBinding(VisualElement.IsVisibleProperty, "FL_TAREFAS");

            var tipoLabel = new Label { LineBreakMode = LineBreakMode.WordWrap };
            tipoLabel.SetBinding(Label.FormattedTextProperty, "TipoFormatado");

            var valorLabel = new Label { LineBreakMode = LineBreakMode.WordWrap };
            valorLabel.SetBinding(Label.FormattedTextProperty, "ValorFormatado");

            var enderecoLabel = new Label { LineBreakMode = LineBreakMode.WordWrap };
            enderecoLabel.SetBinding(Label.FormattedTextProperty, "EnderecoFormatado");

            return new StackLayout
            {
                Padding = new Thickness(16, 12),
                Spacing = 2.0,
                Children = { headerLayout, badgeTask, tipoLabel, valorLabel, enderecoLabel }
            };
        }

        /// <summary>
        /// Recusar in column 0 and Aceitar in column 2 of three equal columns, the middle one a gap.
        /// </summary>
        static Grid Botoes()
        {
            var acceptButton = new Button
            {
                Style = (Style)Application.Current.Resources["PrimaryButton"],
                Text = "Aceitar"
            };
            Grid.SetColumn(acceptButton, 2);
            Press(acceptButton, "AcceptCommand");

            var rejectButton = new Button
            {
                Style = (Style)Application.Current.Resources["SecondaryButton"],
                Text = "Recusar"
            };
            Grid.SetColumn(rejectButton, 0);
            Press(rejectButton, "RejectCommand");

            return new Grid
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
                RowDefinitions = { new RowDefinition { Height = new GridLength(32) } },
                Children = { acceptButton, rejectButton }
            };
        }

        /// <summary>
        /// A white card of Auto rows, in the given order from the top, inside the grey padding that
        /// shows as the gap between cards.
        /// </summary>
        static View Card(params View[] rows)
        {
            var cardGrid = new Grid { BackgroundColor = Color.White, RowSpacing = 0, ColumnSpacing = 0 };
            for (int i = 0; i < rows.Length; i++)
            {
                cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(rows[i], i);
                cardGrid.Children.Add(rows[i]);
            }
            return new StackLayout
            {
                Padding = new Thickness(16, 12),
                BackgroundColor = Color.FromRgba(0.8f, 0.8f, 0.8f, 1f),
                Children = { cardGrid }
            };
        }

        /// <summary>
        /// "A distribuir" (DistributePage.3): tapping the details accepts, like the Aceitar button.
        /// </summary>
        static View ADistribuir()
        {
            var detalhes = Detalhes();
            Press(detalhes, "AcceptCommand");
            return Card(detalhes, Botoes());
        }

        /// <summary>
        /// "Em negociação" (DistributePage.4): the green banner over the details, with no actions
        /// while the conditions wait for an answer.
        /// </summary>
        static View EmNegociacao()
        {
            var negotiationFrame = new Frame
            {
                HasShadow = false,
                BackgroundColor = Color.FromHex("#1CE9B6"),
                CornerRadius = 0,
                Padding = new Thickness(0, 8),
                Content = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Children = { new Label { FontSize = 14, FontAttributes = FontAttributes.Bold, Text = "EM NEGOCIAÇÃO" } }
                }
            };
            return Card(negotiationFrame, Detalhes());
        }

        /// <summary>
        /// "Emergencial" (DistributePage.5): the red banner with the SLA time over the card to
        /// distribute.
        /// </summary>
        static View Emergencial()
        {
            var timeLabel = new Label { TextColor = Color.White };
            timeLabel.SetBinding(Label.TextProperty, "TempoSLAFormatado");
            var timeFrame = new Frame
            {
                HasShadow = false,
                BackgroundColor = Color.Red,
                Padding = new Thickness(0, 8),
                Content = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Padding = new Thickness(0, 4),
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        new Label { TextColor = Color.White, HorizontalOptions = LayoutOptions.StartAndExpand, FontAttributes = FontAttributes.Bold, Text = "CHAMADO EMERGENCIAL" },
                        timeLabel
                    }
                }
            };
            var detalhes = Detalhes();
            Press(detalhes, "AcceptCommand");
            return Card(timeFrame, detalhes, Botoes());
        }
    }
}
