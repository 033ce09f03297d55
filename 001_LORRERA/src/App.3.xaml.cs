using System;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        private AppData Data { get; }

        public App()
        {
            InitializeComponent();

            // Data must be set before the loop starts.
            Data = AppData.Instance(); // Create local settings, create models and load data
            MainPage = new MainTabView();      // Set the new main page

            // Fire-and-forget loop with no exit; an exception ends it silently.
            Task.Run(async () =>
            {
                //Controls data validation
                while (true)
                {
                    // The first check runs only after 30 seconds, never at startup;
                    // ConfigureAwait(false) keeps the loop off the UI thread.
                    await Task.Delay(30000).ConfigureAwait(false);
                    Data.VerifyPermissions();
                }

            });
        }
    }
}
