namespace LORRERA.Custom_Elements.Permissions {
    public interface IGetPermissions {

        /// <summary>
        /// Grants access to precise location when permitted, otherwise denies all access if rejected
        /// </summary>
        PermissionsEnum CheckPermissions();
    }
}
