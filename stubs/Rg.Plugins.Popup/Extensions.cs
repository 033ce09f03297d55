// Stand-in for Rg.Plugins.Popup (not served here): the app imports Rg.Plugins.Popup.Extensions but
// calls none of its members; this internal marker only makes the namespace exist.
namespace Rg.Plugins.Popup.Extensions
{
    static class NamespaceMarker { }
}
