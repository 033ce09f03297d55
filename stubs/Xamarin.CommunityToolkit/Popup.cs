// Stand-in for Xamarin.CommunityToolkit (not served here): Popup, a bindable holder of a view that
// NavigationExtensions.ShowPopupAsync shows as a modal page. Size and the layout options are
// kept only; Opened and Dismissed are raised as the popup is shown and closed.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    [ContentProperty(nameof(Content))]
    public class Popup : BindableObject
    {
        View _content;

        public View Content
        {
            get => _content;
            set
            {
                _content = value;
                if (value != null) SetInheritedBindingContext(value, BindingContext);
            }
        }

        public Size Size { get; set; }
        public LayoutOptions HorizontalOptions { get; set; } = LayoutOptions.Center;
        public LayoutOptions VerticalOptions { get; set; } = LayoutOptions.Center;
        public bool IsLightDismissEnabled { get; set; } = true;

        public event EventHandler<PopupOpenedEventArgs> Opened;
        public event EventHandler<PopupDismissedEventArgs> Dismissed;

        // Set by ShowPopupAsync while the popup is shown: closes its page, then completes the task.
        internal Func<Task> CloseHost;
        internal TaskCompletionSource<object> Result;

        internal void OnOpened() => Opened?.Invoke(this, new PopupOpenedEventArgs());

        public void Dismiss(object result)
        {
            var close = CloseHost;
            if (close == null) return;
            CloseHost = null;
            Close(close, result);
        }

        async void Close(Func<Task> close, object result)
        {
            try
            {
                await close();
                Dismissed?.Invoke(this, new PopupDismissedEventArgs(result));
            }
            finally
            {
                Result?.TrySetResult(result);
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (_content != null) SetInheritedBindingContext(_content, BindingContext);
        }
    }

    public class PopupOpenedEventArgs : EventArgs { }

    public class PopupDismissedEventArgs : EventArgs
    {
        public PopupDismissedEventArgs(object result) => Result = result;
        public object Result { get; }
    }
}
