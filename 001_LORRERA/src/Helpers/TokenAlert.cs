/*
 * Shared, lazily created instance that shows an authentication-failure alert asking the user to
 * contact the central. It does so only once a page has been set through SetPage and while no such
 * alert is already open.
 */
using System;
using Xamarin.Forms;

namespace LORRERA.Helpers
{
    public class TokenAlert
    {
        public static TokenAlert _instance;
        Page Page;
        bool _Opened = false;

        public TokenAlert()
        {
        }

        public static TokenAlert GetInstance()
        {
            if (_instance == null)
            {
                _instance = new TokenAlert();
            }

            return _instance;
        }

        public void SetPage(Page _Page)
        {
            Page = _Page;
        }
        public void ShowDialog()
        {
            if (Page != null && !_Opened)
            {
                Device.BeginInvokeOnMainThread(async () => {
                    // _Opened stays true until the user taps OK, so calls made while the alert is
                    // visible are ignored.
                    _Opened = true;
                    await Application.Current.MainPage.DisplayAlert("Erro", "Não foi possível autenticar no serviço, entre em contato com a central.", "OK");
                    _Opened = false;
                });

            }
        }
    }
}
