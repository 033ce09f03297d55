/*
 * Shows a start screen of five day labels, each with a count badge, driven by the view model's
 * list of per-day counts. On each activation, Configure registers alert handlers for the view
 * model's offline and connection-error interactions and subscribes to the count list, tying both
 * to that activation's disposables. After a five-second delay it starts the geolocation manager
 * and may show a survey alert. A tap opens a camera page modally, and when recording completes the
 * result is split and each part is handed to the file service for upload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.XamForms;
using LORRERA.Custom_Elements.CameraRecord;
using LORRERA.Effects;
using LORRERA.Services;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    public partial class StartPage : ReactiveContentPage<StartPageModel>, IBasePage<StartPageModel>
    {
        List<Label> dayLabels;
        List<Label> badgeLabels;
        CompositeDisposable activationDisposables;

        public StartPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            // The order of these lists maps list index to day: index 0 is today, index 1 tomorrow,
            // and so on, matching the AddDays(i) in the subscription.
            dayLabels = new List<Label>() { Day1, Day2, Day3, Day4, Day5 };
            badgeLabels = new List<Label>() { BadgeDay1, BadgeDay2, BadgeDay3, BadgeDay4, BadgeDay5 };

            // Setup runs on each activation; the handlers and subscriptions in Configure are
            // disposed when the page is deactivated.
            this.WhenActivated(disposables =>
            {
                // Kept in a field so Configure can tie its handlers and subscription to this
                // activation's lifetime.
                activationDisposables = disposables;
                Configure();               
            });
        }


        void Configure()
        {  
            // Shares this page's navigation through a static property on LORRERAPageModel.
            LORRERAPageModel.NavigationPage = Navigation;

            // The handler sets an output after the alert is dismissed, which is what lets the view
            // model's interaction call finish.
            ViewModel.OfflineInteraction.RegisterHandler(async arg =>
            {
                await DisplayAlert("Início", arg.Input, "OK");
                arg.SetOutput(System.Reactive.Unit.Default);
            }).DisposeWith(activationDisposables);

            ViewModel.ConnectionErrorInteraction.RegisterHandler(async arg =>
            {
                await DisplayAlert("Início", arg.Input, "OK");
                arg.SetOutput(System.Reactive.Unit.Default);
            }).DisposeWith(activationDisposables);

            // Null or empty lists are filtered out, so in those cases the labels keep whatever
            // they last showed.
            ViewModel.WhenAnyValue(x => x.ChamadosADistribuir).
                      Where(x => x != null && x.Count > 0).
                      Subscribe(list =>
            {
                // Label updates are marshalled to the main thread because the property change may
                // arrive on another thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    int totalChamados = 0;
                    DateTime today = DateTime.Today;
                    for (int i = 0; i < list.Count; i++)
                    {
                        SetBadgeAndText(i, today.AddDays(i), list[i]);
                        totalChamados += list[i];
                    }

                    // Example: counts [0,2,1] give a total of 3 and the plural text, a total of
                    // exactly 1 uses the singular wording, and all-zero counts give the "none"
                    // text.
                    if (totalChamados == 0)
                        NumeroChamados.Text = "Nenhum chamado a distribuir";
                    else if (totalChamados == 1)
                        NumeroChamados.Text = "1 chamado a distribuir";
                    else
                        NumeroChamados.Text = $"{totalChamados} chamados a distribuir";
                });
            }).DisposeWith(activationDisposables);

            // The continuation runs off the UI thread, so the geolocation start and the alert are
            // posted back to the main thread.
            Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await ViewModel.AppData.StartGeolocationManager(this);
                    DisplaySurveyNotification();
                }); 
            });          
        }

#pragma warning disable CA1822 // Mark members as static
        async void DisplaySurveyNotification()
#pragma warning restore CA1822 // Mark members as static
        {
            // No alert when the view model says not to show it. Once the user dismisses it, the
            // view model is told to stop showing it for the rest of the day.
            if (!ViewModel.ShouldDisplaySurveyNotification)
                return;

            await DisplayAlert("Aviso", 
                               "Prestador, queremos ouvir você!\n\nEm breve disponibilizaremos uma pesquisa sobre o LORRERA, via SMS, para bases SP e RJ. Fique atento e contamos com sua participação!",
                               "OK");

            ViewModel.StopSurveyNotificationsForToday();
        }

        void SetBadgeAndText(int index, DateTime date, int number)
        {
            if (dayLabels == null || badgeLabels == null)
                return;

            Label dayLabel = dayLabels[index];
            Label badgeLabel = badgeLabels[index];

            // Clearing existing effects keeps repeated updates from stacking badge effects on the
            // same pair of labels.
            if (dayLabel.Effects.Count > 0)
            {
                dayLabel.Effects.Clear();
                badgeLabel.Effects.Clear();
            }

            CultureInfo ci = new CultureInfo("pt-BR");
            // Colors invert with the count: a day with calls gets a red day badge and a white
            // count badge, while a zero day gets white and red.
            var dayLabelColor = number > 0 ? BadgeColor.Red : BadgeColor.White;
            var badgeLabelColor = number > 0 ? BadgeColor.WhiteBadge : BadgeColor.RedBadge;
            badgeLabel.IsVisible = true;
            badgeLabel.Text = number.ToString();
            badgeLabel.Effects.Add(new NumberBadgeEffect { Color = badgeLabelColor, Height = BadgeHeight.Above });

            if (Device.RuntimePlatform == Device.iOS)
            {
                badgeLabel.VerticalTextAlignment = TextAlignment.Center; 
                dayLabel.VerticalTextAlignment = TextAlignment.Center;
            }   

            var formattedString = new FormattedString();
            // Two lines: the day of month in larger type, then the pt-BR abbreviated month name in
            // uppercase below it.
            formattedString.Spans.Add(new Span { FontSize = 24, FontAttributes = FontAttributes.Bold, Text = date.ToString("dd", ci), ForegroundColor = Color.White });
            formattedString.Spans.Add(new Span { FontSize = 18, FontAttributes = FontAttributes.Bold, Text = "\n" + date.ToString("MMM", ci).ToUpperInvariant(), ForegroundColor = Color.White });
            dayLabel.FormattedText = formattedString;
            dayLabel.Effects.Add(new NumberBadgeEffect { Color = dayLabelColor, Height = BadgeHeight.Ground });
        }

#pragma warning disable CA1822 // Mark members as static
        async void TapGestureRecognizer_OnTapped(object sender, EventArgs e)
#pragma warning restore CA1822 // Mark members as static
        {
            CameraPage page = new CameraPage();
            page.CameraCompleted += async (o, s) =>
            {
                var fileService = DependencyService.Get<IFileService>();

                // Each part returned by SplitFile is passed to UploadFile in turn.
                var splittedVideo = await fileService.SplitFile(1, s, null);

                foreach (var part in splittedVideo)
                {
                    fileService.UploadFile(part);
                }
            };

            // The CameraCompleted handler is attached before the push, so it is already in place
            // when the page raises the event.
            await Navigation.PushModalAsync(page);
        }
    }
}
