// Stand-in for Xamarin.CommunityToolkit (not served here): the toolkit's WeakEventManager.RaiseEvent,
// given as an extension of Xamarin.Forms.WeakEventManager (a class of the same name here would be
// ambiguous in App.xaml.cs, which also imports Xamarin.Forms).
namespace Xamarin.CommunityToolkit.Helpers
{
    public static class WeakEventManagerExtensions
    {
        public static void RaiseEvent(this Xamarin.Forms.WeakEventManager weakEventManager, object sender, object eventArgs, string eventName) =>
            weakEventManager.HandleEvent(sender, eventArgs, eventName);
    }
}
