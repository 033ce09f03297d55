/*
 * Reports whether permission to post notifications has been granted.
 */
namespace LORRERA.Helpers {
    public interface ICheckPermission {
        bool PostNotificationsGranted();
    }
}
