/*
 * Page code-behind that builds the XAML view, sets its two arrow images from embedded resources,
 * and exposes a typed view model through ReactiveUI's untyped view interface.
 */
using LORRERA.PageModels;
using LORRERA.Services;
using ReactiveUI;
using LORRERA.Custom_Elements.Photos;

using FFImageLoading.Forms;
using PanCardView.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;

namespace LORRERA.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PhotosSchedulePage : ContentPage, IBasePage<PhotosSchedulePageModel>, IViewFor<PhotosSchedulePageModel>
	{
        public PhotosSchedulePage()
		{
			InitializeComponent();
            // Must follow InitializeComponent, which creates the named arrow controls.
            LeftArrowControl.ImageSource =ImageSource.FromResource("LORRERA.Resources.arrow-left.png");
            RightArrowControl.ImageSource = ImageSource.FromResource("LORRERA.Resources.arrow-right.png");
		}

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // A value that is not a PhotosSchedulePageModel throws InvalidCastException; null is
            // stored as is.
            set { ViewModel = (PhotosSchedulePageModel)value; }
        }

        public PhotosSchedulePageModel ViewModel { get; set; }
	}
}
