/*
 * Forces the screen into landscape or portrait orientation.
 */
namespace LORRERA {
    public interface IOrientationHandler {
        void ForceLandscape();
        void ForcePortrait();
    }
}
