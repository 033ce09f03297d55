// Stand-in for the launcher icon's badge and the notification tray (device features): prints what the phone
// would show, e.g. "[badge] 3".
using System;
using LORRERA.Resolvers;

[assembly: Xamarin.Forms.Dependency(typeof(LORRERA.Droid.Services.Badge))]

namespace LORRERA.Droid.Services
{
    public class Badge : IBadge
    {
        public void ClearBadge() => Console.WriteLine("[badge] cleared");
        public void SetBadge(int badgeNumber) => Console.WriteLine($"[badge] {badgeNumber}");
        public void SetNotificationOpened(string notificationID) => Console.WriteLine($"[notification] {notificationID} opened");
    }
}
