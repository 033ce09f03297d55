// Stand-in for Xamarin.CommunityToolkit (not served here): ShowPopupAsync shows a Popup's content
// as a modal page and completes with the Dismiss result; DisplayToastAsync writes the toast on the
// console.
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Extensions
{
    public static class NavigationExtensions
    {
        public static async Task<object> ShowPopupAsync(this INavigation navigation, Popup popup)
        {
            var app = Application.Current;
            var host = new PopupHostPage(popup);
            var closing = false;
            void OnModalPopped(object sender, ModalPoppedEventArgs e)
            {
                if (e.Modal == host)
                {
                    app.ModalPopped -= OnModalPopped;
                    popup.Dismiss(null); // closed from outside (back, PopModalAsync)
                }
                else if (closing && navigation.ModalStack.LastOrDefault() == host)
                    _ = navigation.PopModalAsync(false); // dismissed while covered: close once on top
            }

            popup.Result = new TaskCompletionSource<object>();
            popup.CloseHost = () =>
            {
                closing = true;
                return navigation.ModalStack.LastOrDefault() == host ? navigation.PopModalAsync(false) : Task.CompletedTask;
            };
            if (app != null) app.ModalPopped += OnModalPopped;
            await navigation.PushModalAsync(host, false);
            popup.OnOpened();
            return await popup.Result.Task;
        }

        sealed class PopupHostPage : ContentPage
        {
            readonly Popup _popup;

            public PopupHostPage(Popup popup)
            {
                _popup = popup;
                BindingContext = popup.BindingContext;
                Content = popup.Content;
            }

            /// <summary>
            /// Back stands in for the real popup's tap outside: only with IsLightDismissEnabled
            /// does it dismiss, with null.
            /// </summary>
            protected override bool OnBackButtonPressed()
            {
                if (_popup.IsLightDismissEnabled) _popup.Dismiss(null);
                return true;
            }
        }
    }

    public static class PageExtensions
    {
        /// <summary>
        /// durationMilliseconds is ignored and the task is already complete, whereas the real
        /// toolkit shows the toast on screen for that time.
        /// </summary>
        public static Task DisplayToastAsync(this Page page, string message, int durationMilliseconds = 3000)
        {
            Console.WriteLine($"[toast] {message}");
            return Task.CompletedTask;
        }
    }
}
