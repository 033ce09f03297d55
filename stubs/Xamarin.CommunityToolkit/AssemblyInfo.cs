// Stand-in for Xamarin.CommunityToolkit (not served here): the toolkit's XAML namespace URI, and the
// Converters namespace, which the app imports (DistributePage.4.xaml.cs) without using any member.
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.Effects")]
[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.UI.Views")]
[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.Core")]

namespace Xamarin.CommunityToolkit.Converters
{
    static class NamespaceMarker { }
}
