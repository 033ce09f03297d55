using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace LORRERA
{
    public partial class UserDetailsPage
    {
    }
}
