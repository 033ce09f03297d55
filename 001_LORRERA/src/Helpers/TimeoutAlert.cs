/*
 * Lazily created shared instance that shows one "temporarily unavailable" error alert at a time on
 * the main thread, but only after SetPage has supplied a page.
 */
using System;
using Xamarin.Forms;

namespace LORRERA.Helpers
{
	public class TimeoutAlert
	{
		public static TimeoutAlert _instance;
		Page Page;
        bool _Opened = false;

		public TimeoutAlert()
        {
		}

		public static TimeoutAlert GetInstance()
		{
			if(_instance == null)
			{
				_instance = new TimeoutAlert();
			}

			return _instance;
		}

        public void SetPage(Page _Page)
        {
            Page = _Page;
        }
        public void ShowDialog()
        {
            if(Page != null && !_Opened)
            {
                Device.BeginInvokeOnMainThread(async () => {
                    _Opened = true;
                    // The alert is shown on the application's MainPage; the stored page acts only
                    // as a gate in ShowDialog.
                    await Application.Current.MainPage.DisplayAlert("Erro", "Sistema temporariamente indisponível, tente novamente.", "OK");
                    _Opened = false;
				});

            }
        }
	}
}
