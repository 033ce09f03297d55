using Xamarin.Forms;

namespace LORRERA.Effects
{
    // Routing effects: each platform project registers the effect under group "LORRERA" and the
    // class name; where none is registered the element is drawn without it.

    /// <summary>Draws a label as a round count badge of the given colour, on the ground or above.</summary>
    public class NumberBadgeEffect : RoutingEffect
    {
        public NumberBadgeEffect() : base("LORRERA.NumberBadgeEffect") { }
        public BadgeColor Color { get; set; }
        public BadgeHeight Height { get; set; }
    }

    /// <summary>Centres an element's text.</summary>
    public class CenteredEffect : RoutingEffect
    {
        public CenteredEffect() : base("LORRERA.CenteredEffect") { }
    }

    /// <summary>Draws the virtual badge's card.</summary>
    public class BadgeEffect : RoutingEffect
    {
        public BadgeEffect() : base("LORRERA.BadgeEffect") { }
    }
}
