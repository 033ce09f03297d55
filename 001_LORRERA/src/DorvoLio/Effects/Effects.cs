/*
 * Lets XAML switch a platform border-removal effect on any View through the attached RemoveBorders
 * flag: true adds a RemoveBordersEffect, false removes one again. These effects are
 * RoutingEffects, which resolve to named platform implementations that do the actual work.
 */
using System.Linq;
using Xamarin.Forms;

namespace DorvoLio.Effects
{
    public static class Effects
    {
        public static readonly BindableProperty RemoveBordersProperty =
            BindableProperty.CreateAttached("RemoveBorders", typeof(bool), typeof(Effects), false, propertyChanged: OnRemoveBordersChanged);
        
        public static bool GetRemoveBorders(BindableObject view) => (bool)view.GetValue(RemoveBordersProperty);

        public static void SetRemoveBorders(BindableObject view, bool value) => view.SetValue(RemoveBordersProperty, value);

        private static void OnRemoveBordersChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Effects can only be attached to a View, so other bindables are ignored.
            if (!(bindable is View view))
                return;

            if ((bool)newValue)
            {
                view.Effects.Add(new RemoveBordersEffect());
            }
            else
            {
                // Only the first matching effect is removed; if none is found, nothing changes.
                var toRemove = view.Effects.FirstOrDefault(e => e is RemoveBordersEffect);
                if (toRemove != null)
                    view.Effects.Remove(toRemove);
            }
        }

        // RoutingEffect to remove borders
        class RemoveBordersEffect : RoutingEffect
        {
            public RemoveBordersEffect() : base("DorvoLio.RemoveBordersEffect") { }
        }

        public class HideTabBarEffect : RoutingEffect
        {
            public HideTabBarEffect() : base("DorvoLio.HideTabBarEffect") { }
        }
    }
}
