/*
 * A ScrollView subclass that adds no members or behaviour beyond its base.
 */
using Xamarin.Forms;

namespace LORRERA
{
    public class StoppableScrollView : ScrollView
    {
        public StoppableScrollView()
        {
        }
    }
}
