// Stand-in for Rg.Plugins.Popup (not served here): PopupNavigation pushes popups as modal pages on
// Application.Current.MainPage.Navigation and keeps their stack. A popup closed any other way
// (PopModalAsync, the host's back) leaves the stack too; one popped while another modal covers it
// is removed as soon as it is on top again.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public interface IPopupNavigation
    {
        IReadOnlyList<PopupPage> PopupStack { get; }
        Task PushAsync(PopupPage page, bool animate = true);
        Task PopAsync(bool animate = true);
        Task PopAllAsync(bool animate = true);
    }

    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new ModalPopupNavigation();
    }

    sealed class ModalPopupNavigation : IPopupNavigation
    {
        readonly List<PopupPage> _stack = new List<PopupPage>();
        readonly HashSet<Page> _pending = new HashSet<Page>();
        Application _hooked;

        public IReadOnlyList<PopupPage> PopupStack => _stack;

        static INavigation Navigation => Application.Current?.MainPage?.Navigation;

        public async Task PushAsync(PopupPage page, bool animate = true)
        {
            var app = Application.Current;
            if (app != null && app != _hooked)
            {
                if (_hooked != null) _hooked.ModalPopped -= OnModalPopped;
                (_hooked = app).ModalPopped += OnModalPopped;
            }
            _stack.Add(page);
            // Rg shows popups in a layer above every page: a page pushed in the same turn as the popup
            // (a page model set up before its page is shown) still goes under it, so the popup is
            // pushed once that turn is over, unless it was closed meanwhile.
            var shown = new TaskCompletionSource<bool>();
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    if (_stack.Contains(page)) await Navigation.PushModalAsync(page, animate);
                    shown.SetResult(true);
                }
                catch (System.Exception e) { shown.SetException(e); }
            });
            await shown.Task;
        }

        public async Task PopAsync(bool animate = true)
        {
            if (_stack.Count == 0) return;
            var page = _stack[_stack.Count - 1];
            _stack.RemoveAt(_stack.Count - 1);
            var nav = Navigation;
            if (nav == null || !nav.ModalStack.Contains(page)) return;
            if (nav.ModalStack.Last() == page) await nav.PopModalAsync(animate);
            else _pending.Add(page);
        }

        public async Task PopAllAsync(bool animate = true)
        {
            while (_stack.Count > 0) await PopAsync(animate);
        }

        async void OnModalPopped(object sender, ModalPoppedEventArgs e)
        {
            if (e.Modal is PopupPage popped) _stack.Remove(popped);
            _pending.Remove(e.Modal);
            var nav = Navigation;
            var top = nav?.ModalStack.LastOrDefault();
            if (top != null && _pending.Remove(top)) await nav.PopModalAsync(false);
        }
    }
}
