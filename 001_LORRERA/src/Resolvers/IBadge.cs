/*
 * Clears or sets the badge number, and marks a notification as opened by its id.
 */
namespace LORRERA.Resolvers {
    public interface IBadge {
        void ClearBadge();
        void SetBadge(int badgeNumber);
        void SetNotificationOpened(string notificationID);
    }
}
