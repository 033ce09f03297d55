/*
 * Shows the screen for changing a visit's status and connects the user to its view model. The
 * constructor builds a red warning icon from the icon font, and registers handlers for the view
 * model's interactions each time the page activates. Most handlers show a dialog and pass the
 * user's answer back as the interaction's output. The time-estimate handler instead switches
 * view-model flags and, for manual entry, hooks the estimate control's button so that pressing it
 * later submits the status change.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.XamForms;
using LORRERA.Services.Responses;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;

namespace LORRERA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UpdateStatusPage : ReactiveContentPage<UpdateStatusPageModel>, IBasePage<UpdateStatusPageModel>
    {
        protected internal UpdateStatusPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            // Must run before the lines below, because Cell, WarningLabel and the other named
            // elements are only assigned by the loaded XAML.
            InitializeComponent();
            Cell.DisableTap();
            Cell.DisableOpacity();

            // On platforms other than Android and iOS this stays null, so the span uses the
            // default font.
            string fontFamily = null;
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    fontFamily = "FontAwesome.otf#FontAwesome";
                    break;
                case Device.iOS:
                    fontFamily = "FontAwesome";
                    break;
            }

            var formattedString = new FormattedString();
            formattedString.Spans.Add(new Span { Text = "\uf071", ForegroundColor = Color.Red, FontSize = 48, FontFamily = fontFamily });

            WarningLabel.FormattedText = formattedString;

            // The handlers are registered here, not in the constructor body, so that they attach
            // once ViewModel is set on activation.
            this.WhenActivated(disposable =>
            {
                ViewModel.InvalidStatusInteraction.RegisterHandler(async interaction =>
                {
                    await DisplayAlert("Alteração de status", interaction.Input, "OK");
                    // Setting the output completes the view model's awaited Handle call; the OK
                    // alert has no answer to return, so it sends Unit.
                    interaction.SetOutput(global::System.Reactive.Unit.Default);
                });

                // Null visits are filtered out, and the assignment is marshalled to the main
                // thread because the change may arrive from a background thread.
                ViewModel.WhenAnyValue(x => x.Visita).Where(v => v != null).Subscribe(v => {
                    Device.BeginInvokeOnMainThread(() => {
                        Cell.ViewModel = v;
                    });
                });

                ViewModel.ConfirmDeleteInteraction.RegisterHandler(async interaction =>
                {
                    var confirm = await DisplayAlert("Deseja realmente remover?", interaction.Input, "Sim", "Não");
                    interaction.SetOutput(confirm);
                });

                ViewModel.VisitAlreadyInProgressInteraction.RegisterHandler(async interaction =>
                {
                    var confirm = await DisplayAlert("Visita em andamento", "Você não pode alterar o status desse chamado pois já existe um outro chamado em andamento. Deseja vê-lo agora?", "Sim", "Não");
                    interaction.SetOutput(confirm);
                });

                ViewModel.ConfirmStatusChangeInteraction.RegisterHandler(async interaction => 
                {
                    var confirm = await DisplayAlert("Alterar status do chamado", interaction.Input, "Sim", "Não");
                    interaction.SetOutput(confirm);
                });

                ViewModel.TimeEstimateInteraction.RegisterHandler(interaction => {
                    // Manual entry sets the flags and replies 0 at once, so the view model is not
                    // held waiting. The button callback later clears the flags, copies the entered
                    // minutes and runs SetStatusCommand with "a-caminho". Each manual-entry
                    // request replaces the previous callback.
                    if (interaction.Input == EstimateInteractionStep.ManualEntry)
                    {
                        ViewModel.IsUpdatingACaminho = true;
                        ViewModel.IsUpdatingLayout = true;
                        interaction.SetOutput(0);

                        TimeEstimate.OnButtonPressed = () => {
                            ViewModel.IsUpdatingACaminho = false;
                            ViewModel.IsUpdatingLayout = false;
                            ViewModel.Minutes = TimeEstimate.Minutes;
                            ViewModel.SetStatusCommand.Execute("a-caminho");
                        };
                    }

                    // The step whose numeric value is 0 turns on layout updating and arrival
                    // estimation; RemoteEstimateEnd below turns both off again.
                    if ((int)interaction.Input == 0)
                    {
                        ViewModel.IsUpdatingLayout = true;
                        ViewModel.IsEstimatingArrival = true;
                        interaction.SetOutput(0);
                    }

                    if (interaction.Input == EstimateInteractionStep.RemoteEstimateEnd)
                    {
                        ViewModel.IsUpdatingLayout = false;
                        ViewModel.IsEstimatingArrival = false;
                        interaction.SetOutput(0);
                    }
                });
            });
        }

        /// <summary>
        /// Builds a red 14-point label: the glyph plus a space in the icon font, then the caption
        /// in the default font, with the same platform font choice as the constructor.
        /// </summary>
        private static FormattedString LabelWithImage(string image, string caption)
        {
            string fontFamily = null;
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    fontFamily = "FontAwesome.otf#FontAwesome";
                    break;
                case Device.iOS:
                    fontFamily = "FontAwesome";
                    break;
            }

            var formattedString = new FormattedString();

            formattedString.Spans.Add(new Span { Text = image + " ", ForegroundColor = Color.Red, FontSize = 14, FontFamily = fontFamily });
            formattedString.Spans.Add(new Span { Text = caption, ForegroundColor = Color.Red, FontSize = 14 });

            return formattedString;
        }

        public async Task SetVisibilityStopWatch(bool toggle)
        {
            StopWatchControl.IsVisible = toggle;

            // Waits 100 ms after the visibility change so that the new layout is in place before
            // scrolling to bring the status component into view.
            await Task.Delay(100);
            await ScrollView.ScrollToAsync(UpdateStatusComponent, ScrollToPosition.MakeVisible, true);
        }
    }

}
