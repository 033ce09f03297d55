/*
 * Builds the app's root tab container and keeps a shared wait-time stopwatch in step with the
 * status of the call in progress. The constructor picks the tab set from the admin flag, shows
 * only the first tab, selects it, and stores itself on the app data as the tab controller so other
 * code can switch tabs. Unless a notification was opened, it then runs the start-tab command. Each
 * time the page appears, the stopwatch is resumed or stopped according to the current call's
 * mobile status.
 */
using Xamarin.Forms;
using Xamvvm;
using LORRERA.Custom_Elements.StopWatchControl;
using LORRERA.Services;
using System;
using System.Threading.Tasks;
using ReactiveUI;
using LORRERA.API;

namespace LORRERA
{
    [DisableCache]
    public class CustomTabBarPage : MultiPage<Page>, IBasePage<CustomHomePageModel>
    {
        CustomHomePageModel _ViewModel;
        public CustomHomePageModel ViewModel
        {
            get { return _ViewModel; }
            set { _ViewModel = value; }
        }
        object IViewFor.ViewModel
        {
            get;
            set;
        }
        public CustomTabBarPage()
        {
            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
            // Admins get four tabs (start, distribute, people, issues) and everyone else gets two
            // (start, issues); in both cases only index 0 starts visible.
            if ((Xamarin.Forms.Application.Current as App).Data.IsAdmin)
            {
                Children.Add(this.GetPageAsNewInstance<StartPageModelNavigator>() as Page);
                Children.Add(this.GetPageAsNewInstance<DistributePageModelNavigator>() as Page);
                Children.Add(this.GetPageAsNewInstance<PeoplePageModelNavigator>() as Page);
                Children.Add(this.GetPageAsNewInstance<IssuesPageModelNavigator>() as Page);

                ((Page)Children[3]).IsVisible = false;
                ((Page)Children[2]).IsVisible = false;
                ((Page)Children[1]).IsVisible = false;
                ((Page)Children[0]).IsVisible = true;
            }
            else
            {
                Children.Add(this.GetPageAsNewInstance<StartPageModelNavigator>() as Page);
                Children.Add(this.GetPageAsNewInstance<IssuesPageModelNavigator>() as Page);

                ((Page)Children[1]).IsVisible = false;
                ((Page)Children[0]).IsVisible = true;
            }

            CurrentPage = Children[0];
            (Xamarin.Forms.Application.Current as App).Data.TabController = this;

            // When the app was opened from a notification, the start-tab command is skipped so the
            // notification's own handling is not overridden.
            if (!(Xamarin.Forms.Application.Current as App).NotificationOpened.CheckNotificationOpen())
            {
                (Xamarin.Forms.Application.Current as App).Data.OpenStartTabCommand.Execute(null);
            }
        }

        /// <summary>
        /// Used by the multi-page base when a page must be made for a bound item; a blank content
        /// page is returned.
        /// </summary>
        protected override Page CreateDefault(object item)
        {
            return new ContentPage();
        }

        
        /// <summary>
        /// Shows a generic error alert on the current main page; with a null exception the message
        /// is just the fixed prefix.
        /// </summary>
        public static async Task DisplayAlert(Exception ex)
        {
            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("LORRERA", "Ocorreu um erro\n" + ex?.Message, "OK");
        }

        protected override void OnAppearing()
        {
            var data = (Xamarin.Forms.Application.Current as App).Data;
            var watch = XamvvmIoC.Resolve<IStopWatch>();

            // Resumes only when the call is waiting at the client and the stopwatch is not already
            // running, so an active count is never restarted.
            if (data.CurrentStats?.ChamadoEmAndamento?.ID_STATUS_MOBILE == StatusMobile.EM_ESPERA_NO_CLIENTE && !watch.IsRunning())
            {
                var start = CacheManager.GetCacheDataInicioTempEspera();

                if (start != null)
                {
                    // The cached start time is kept so the stopwatch continues from when the wait
                    // began; a default date falls back to the current time, which starts the count
                    // from zero.
                    var dt1 = start.DataInicioTempEspera != default(DateTime) ? start.DataInicioTempEspera.Ticks : DateTime.Now.Ticks;

                    watch.Resume(dt1);
                }
            }
            else
            {
                // The stopwatch is stopped only when the status is neither waiting at the client
                // nor on the way; waiting with the watch already running leaves it untouched.
                if (data.CurrentStats?.ChamadoEmAndamento?.ID_STATUS_MOBILE != StatusMobile.EM_ESPERA_NO_CLIENTE)
                {
                    if (data.CurrentStats?.ChamadoEmAndamento?.ID_STATUS_MOBILE != StatusMobile.A_CAMINHO)
                    {
                        if (watch.IsRunning())
                        {
                            watch.Stop();
                        }
                    }
                }
            }
            
            base.OnAppearing();
        }
    }
}
