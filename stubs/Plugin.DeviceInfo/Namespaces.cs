// Stand-in for Plugin.DeviceInfo (not served here): the app only imports the namespaces
// Plugin.DeviceInfo and DeviceInfoPlugin and uses none of their members, so each namespace holds
// one internal marker type, just so that it exists.
namespace Plugin.DeviceInfo
{
    static class NamespaceMarker { }
}

namespace DeviceInfoPlugin
{
    static class NamespaceMarker { }
}
