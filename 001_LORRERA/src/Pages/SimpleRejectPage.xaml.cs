/*
 * Page for rejecting a visit. The reject button sets the visit's mobile status to rejected and
 * runs the view model's reject command. With the emergency flag on and an emergency visit type,
 * the reason text first gets a new-forecast line. The forecast is a page-held TimeSpan that the
 * more and less buttons step within 5 to 20 minutes, mirrored in TimeLabel. The forecast panel's
 * visibility is bound each time the page activates.
 */
using System;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using LORRERA.Services.Responses;

using ReactiveUI;
using ReactiveUI.XamForms;

using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Windows.Input;


namespace LORRERA.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SimpleRejectPage : ReactiveContentPage<SimpleRejectPageModel>
    {
        public ICommand TryRejectCommand { get; set; }
        
        /// <summary>
        /// Starts at MinTime and stays within MinTime..MaxTime, because both buttons clamp after
        /// every step.
        /// </summary>
        private TimeSpan Previsao ;
        private readonly TimeSpan MinTime = TimeSpan.FromMinutes(5);
        private readonly TimeSpan MaxTime = TimeSpan.FromMinutes(20);
        private readonly TimeSpan TimeIncrement = TimeSpan.FromMinutes(5);

        public SimpleRejectPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            
            Previsao = MinTime;

            TryRejectCommand = new Command(() =>
            {
                // Disabled before anything else so a second tap cannot run the reject flow again;
                // nothing in this page re-enables it.
                ButtonReject.IsEnabled = false;
                
               

                if(FeatureFlags.Current.Emergencial)
                {
                    if (ViewModel.Visita.TIPO_VISITA.FL_EMERGENCIAL == 1)
                    {
                        // Uses TimeSpan components, so 15 minutes formats as "00h15min"; Minutes
                        // is already below 60, so the modulo leaves it unchanged.
                        var hours = Previsao.Hours;
                        var minutes = Previsao.Minutes % 60;
                        var timeFormatted = $"{hours:D2}h{minutes:D2}min";

                        // The forecast line is placed before whatever reason the user typed.
                        ViewModel.Motivo = $"NOVA PREVISÃO: {timeFormatted}.\n" + ViewModel.Motivo;
                    } 
                }

                // Set before RejectCommand runs so the command works with a visit already marked
                // rejected.
                ViewModel.Visita.ID_STATUS_MOBILE = API.StatusMobile.REJEITADO;

                ViewModel.RejectCommand.Execute(null);
            });

            ButtonReject.Command = TryRejectCommand;

            DorvoLio.Utils.Utils.AddCommand(this.MoreButton, new Command(() =>
            {
                Previsao += TimeIncrement;
                // Example: 20 + 5 gives 25 minutes, clamped back to 20.
                if (Previsao > MaxTime)
                {
                    Previsao = MaxTime;
                }

                UpdateLabelPrevisao();
            }));

            DorvoLio.Utils.Utils.AddCommand(this.LessButton, new Command(() =>
            {
                Previsao -= TimeIncrement;
                // Example: 5 - 5 gives 0, clamped back to 5.
                if (Previsao < MinTime)
                {
                    Previsao = MinTime;
                }
                UpdateLabelPrevisao();
            }));
            // Shows the starting value "00h05min" before any button press.
            UpdateLabelPrevisao();

            this.WhenActivated((CompositeDisposable bag) =>
            {
                if (FeatureFlags.Current.Emergencial)
                {
                    if (ViewModel.Visita.TIPO_VISITA.FL_EMERGENCIAL == 1)
                    {
                        if (FeatureFlags.Current.Emergencial)
                        {
                            // CombineLatest passes the view model on only once PanelPrevisao is
                            // also set; the subscription ends with the activation bag.
                            this.WhenAnyValue(xs => xs.ViewModel)
                                .CombineLatest(this.WhenAnyValue(xs => xs.PanelPrevisao), (vm, button) => button != null ? vm : null)
                                .Where(xs => xs != null)
                                .Select(xs => xs.Visita)
                                .Where(xs => xs != null)
                                .Subscribe(visita =>
                                {
                                    // Visibility is a UI property, so the change is marshalled to
                                    // the main thread.
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        PanelPrevisao.IsVisible = visita.TIPO_VISITA.FL_EMERGENCIAL == 1 ? true : false;
                                    });
                                }).DisposeWith(bag);
                        }
                    }
                }
            });
        }

        public bool GetIsSelected()
        {
            return this.BloquearChamado.IsSelected;
        }

        public string GetSelected()
        {
            return this.BloquearChamado.Selected;
        }

        private void UpdateLabelPrevisao()
        {
            var hours = Previsao.Hours;
            var minutes = Previsao.Minutes % 60;
            var timeFormatted = $"{hours:D2}h{minutes:D2}min";

            TimeLabel.Text = timeFormatted;
        }
    }
}
