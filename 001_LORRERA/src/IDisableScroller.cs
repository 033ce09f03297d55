/*
 * Turns off scrolling and jumps to a tab by its index.
 */
namespace LORRERA {
    public interface IDisableScroller {
        void DisableScrolling();
        void JumpToTab(int tabIndex);
    }
}
