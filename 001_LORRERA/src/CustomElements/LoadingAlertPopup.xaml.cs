/*
 * Shows a loading popup that tapping outside cannot close, styled by bindable properties on
 * itself, and closes it on its own once opened. If a CloseWhen task or a result function was
 * supplied before opening, the Opened handler runs that work and dismisses only after both the
 * work and a minimum 800 ms delay finish. Otherwise it waits TaskMilissecondsDelay milliseconds. A
 * function's result is kept and read back through GetCloseWhenResult.
 */
using System;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.CustomElements
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadingAlertPopup : Popup
    {
        public LoadingAlertPopup()
        {
            InitializeComponent();

            // The timed path re-enables light dismiss just before it closes the popup.
            IsLightDismissEnabled = false;
            TaskMilissecondsDelay = 2000;

            // Bindings in the XAML resolve against this popup's own GridBackgroundColor, LabelText
            // and similar properties.
            BindingContext = this;

            Opened += LoadingControlPopup_Opened;
            Dismissed += LoadingAlertPopup_Dismissed;
        }

        private void LoadingAlertPopup_Dismissed(object sender, PopupDismissedEventArgs e)
        {
            if (_funcCloseWhenResult != null)
            {
                Task.FromResult(_funcCloseWhenResult).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Owner type is passed as the value type, not LoadingAlertPopup; defaults are red
        /// background, white text, label "Lorrera".
        /// </summary>
        private static BindableProperty GridBackgroundColorProperty = BindableProperty.Create(nameof(GridBackgroundColor), typeof(Color), typeof(Color), Color.FromHex("#ff3a29"), BindingMode.OneWay);
        private static BindableProperty ActivityIndicatorColorProperty = BindableProperty.Create(nameof(ActivityIndicatorColor), typeof(Color), typeof(Color), Color.White, BindingMode.OneWay);
        private static BindableProperty LabelColorProperty = BindableProperty.Create(nameof(LabelColor), typeof(Color), typeof(Color), Color.White, BindingMode.OneWay);
        private static BindableProperty LabelTextProperty = BindableProperty.Create(nameof(LabelText), typeof(string), typeof(string), "Lorrera", BindingMode.OneWay);

        Func<Task<object>> _funcCloseWhenResult;
        object _closeWhenResult;

        public int TaskMilissecondsDelay { get; set; }
        /// <summary>
        /// When set, it takes precedence over the result function, and DimissCloseWhen then runs
        /// only CloseWhen.
        /// </summary>
        public Func<Task> CloseWhen { get; set; }

        public void CloseWhenResult(Func<Task<object>> result)
        {
            _funcCloseWhenResult = result;
        }

        public Color GridBackgroundColor
        {
            get { return (Color)GetValue(GridBackgroundColorProperty); }
            set { SetValue(GridBackgroundColorProperty, value); }
        }

        public Color ActivityIndicatorColor
        {
            get { return (Color)GetValue(ActivityIndicatorColorProperty); }
            set { SetValue(ActivityIndicatorColorProperty, value); }
        }

        public Color LabelColor
        {
            get { return (Color)GetValue(LabelColorProperty); }
            set { SetValue(LabelColorProperty, value); }
        }

        public string LabelText
        {
            get { return (string)GetValue(LabelTextProperty); }
            set { SetValue(LabelTextProperty, value); }
        }

        /// <summary>
        /// Until the result function has completed, this returns null for reference types, and for
        /// a value type T the unboxing cast throws.
        /// </summary>
        public T GetCloseWhenResult<T>()
        {
            return (T)_closeWhenResult;
        }

        async void LoadingControlPopup_Opened(object sender, PopupOpenedEventArgs e)
        {
            if (CloseWhen != null || _funcCloseWhenResult != null)
            {
                Device.BeginInvokeOnMainThread(async () =>
				{
                    // WhenAll keeps the popup visible for at least 800 ms even when the work
                    // finishes at once; with a 3 s task it closes after about 3 s.
                    await Task.WhenAll(Task.Delay(800), DimissCloseWhen());
                    Dismiss(this);
				});
            } else {
                
                // With nothing to wait on, the popup closes after the fixed delay, which is 2000
                // ms unless changed. Dismiss is sent back to the main thread because the
                // continuation may run on another thread.
                await Task.Delay(TaskMilissecondsDelay).ContinueWith(action =>
                    {
                        IsLightDismissEnabled = true;

                        Device.BeginInvokeOnMainThread(() =>
								{
                                    Dismiss(this);
                                });
                    });
            }
        }

        private async Task DimissCloseWhen()
        {
            if (CloseWhen != null)
            {
                await CloseWhen();
            } else if (_funcCloseWhenResult != null) {
                _closeWhenResult = await _funcCloseWhenResult.Invoke();
            }
        }
    }
}
