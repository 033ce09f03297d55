// Stand-in for Xamarin.CommunityToolkit (not served here): StateLayout's attached properties on a
// layout. The StateViews matching the current state (and, for Custom, the custom key) are added
// to the layout's children and the others removed; other children are left alone.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    public enum LayoutState { None, Loading, Saving, Success, Error, Empty, Custom }

    public class StateView : ContentView
    {
        public LayoutState StateKey { get; set; }
        public string CustomStateKey { get; set; }
    }

    public static class StateLayout
    {
        public static readonly BindableProperty CurrentStateProperty =
            BindableProperty.CreateAttached("CurrentState", typeof(LayoutState), typeof(StateLayout), LayoutState.None,
                propertyChanged: (b, o, n) => Update(b));
        public static readonly BindableProperty CurrentCustomStateKeyProperty =
            BindableProperty.CreateAttached("CurrentCustomStateKey", typeof(string), typeof(StateLayout), null,
                propertyChanged: (b, o, n) => Update(b));
        public static readonly BindableProperty StateViewsProperty =
            BindableProperty.CreateAttached("StateViews", typeof(IList<StateView>), typeof(StateLayout), null,
                defaultValueCreator: b =>
                {
                    var views = new ObservableCollection<StateView>();
                    views.CollectionChanged += (s, e) => Update(b);
                    return views;
                });

        public static LayoutState GetCurrentState(BindableObject b) => (LayoutState)b.GetValue(CurrentStateProperty);
        public static void SetCurrentState(BindableObject b, LayoutState value) => b.SetValue(CurrentStateProperty, value);
        public static string GetCurrentCustomStateKey(BindableObject b) => (string)b.GetValue(CurrentCustomStateKeyProperty);
        public static void SetCurrentCustomStateKey(BindableObject b, string value) => b.SetValue(CurrentCustomStateKeyProperty, value);
        public static IList<StateView> GetStateViews(BindableObject b) => (IList<StateView>)b.GetValue(StateViewsProperty);

        /// <summary>
        /// The layout's own children stay beside the shown state view, whereas the real StateLayout
        /// takes them out while a state other than None is shown and puts them back on None.
        /// </summary>
        static void Update(BindableObject bindable)
        {
            if (!(bindable is Layout<View> layout)) return;
            var state = GetCurrentState(layout);
            var key = GetCurrentCustomStateKey(layout);
            foreach (var view in GetStateViews(layout))
            {
                var show = state != LayoutState.None && view.StateKey == state
                    && (state != LayoutState.Custom || view.CustomStateKey == key);
                if (!show) layout.Children.Remove(view);
                else if (!layout.Children.Contains(view)) layout.Children.Add(view);
            }
        }
    }
}
