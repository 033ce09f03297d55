// Stand-in for Xamarin.Essentials.Permissions (a phone's permission prompts): every permission
// is granted, except that with LORRERA_DENY_LOCATION=1 the location permissions answer Denied
// (and ShouldShowRationale true), so the app's location warning can be exercised.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum PermissionStatus { Unknown, Denied, Granted }

    public static class Permissions
    {
        public abstract class BasePermission
        {
            internal virtual bool Denied => false;
            public Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(Denied ? PermissionStatus.Denied : PermissionStatus.Granted);
            /// <summary>
            /// No prompt is shown: where the real request asks the user, this stub just returns the
            /// status that CheckStatusAsync gives.
            /// </summary>
            public Task<PermissionStatus> RequestAsync() => CheckStatusAsync();
            public bool ShouldShowRationale() => Denied;
        }

        static bool LocationDenied => Environment.GetEnvironmentVariable("LORRERA_DENY_LOCATION") == "1";

        public class LocationAlways : BasePermission { internal override bool Denied => LocationDenied; }
        public class LocationWhenInUse : BasePermission { internal override bool Denied => LocationDenied; }
        public class Camera : BasePermission { }
        public class StorageWrite : BasePermission { }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
            new TPermission().CheckStatusAsync();

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() =>
            new TPermission().RequestAsync();

        public static bool ShouldShowRationale<TPermission>() where TPermission : BasePermission, new() =>
            new TPermission().ShouldShowRationale();
    }
}
