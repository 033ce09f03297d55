// Stand-in for Android's location permission check (a device feature): this machine grants precise location,
// as the other permission stand-ins do.
using LORRERA.Custom_Elements.Permissions;

[assembly: Xamarin.Forms.Dependency(typeof(LORRERA.Droid.Services.GetPermissions))]

namespace LORRERA.Droid.Services
{
    public class GetPermissions : IGetPermissions
    {
        public PermissionsEnum CheckPermissions() => PermissionsEnum.Granted;
    }
}
