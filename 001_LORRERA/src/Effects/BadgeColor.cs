/*
 * Badge color choices, including None, and whether a badge sits on the ground or above it.
 */
namespace LORRERA.Effects {
    public enum BadgeColor {
        Gray, Black, Cyan, Orange, None, Red, White, RedBadge, WhiteBadge
    }

    public enum BadgeHeight {
        Ground, Above
    }
}
