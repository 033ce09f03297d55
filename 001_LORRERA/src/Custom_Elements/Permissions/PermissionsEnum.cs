/*
 * The result of a permission check: Granted, Denied or NotPrecise.
 */
namespace LORRERA.Custom_Elements.Permissions {
    public enum PermissionsEnum {
        Granted, Denied, NotPrecise
    }
}
