/*
 * Header view with no behaviour beyond loading its XAML layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA
{
	public partial class NonDraggableHeader : ContentView
	{
		public NonDraggableHeader()
		{
			InitializeComponent();
		}
	}
}
