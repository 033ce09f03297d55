/*
 * A popup page that exposes a bindable image source for its XAML and closes itself through an OK
 * button handler.
 */
using System;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Services;

namespace LORRERA.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImagePopup : PopupPage
    {
        /// <summary>
        /// Backing store for ImageSrc, so the image can be set by data binding as well as in code.
        /// </summary>
        public static readonly BindableProperty ImageSrcProperty =
            BindableProperty.Create("ImageSrc", typeof(ImageSource), typeof(ImageSource));

        public ImageSource ImageSrc
        {
            get { return (ImageSource)GetValue(ImageSrcProperty); }
            set { SetValue(ImageSrcProperty, value); }
        }

        public ImagePopup()
        {
            InitializeComponent();
        }

        void ButtonOk_Clicked(object sender, EventArgs e)
        {
            // Pops the topmost popup off the shared popup navigation stack without awaiting it.
            PopupNavigation.Instance.PopAsync();
        }
    }
}
