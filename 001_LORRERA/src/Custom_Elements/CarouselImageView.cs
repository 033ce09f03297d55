/*
 * Shows a bindable list of carousel images in a Grid and, when one is tapped, briefly dims it and
 * then opens a popup with that image. The tap handler passes the gesture's parameter as a file
 * path to SelectImageCommand, which pushes an ImagePopup built from that file.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using PanCardView;
using Rg.Plugins.Popup.Services;
using LORRERA.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.Custom_Elements
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CarouselImageView : Grid
	{
		public CarouselImageView()
		{
			InitializeComponent();

			SelectImageCommand = new Command<string>(SelectImageCommandEvent);
		}
		
		public ICommand SelectImageCommand { get; }
		
		public List<CarouselImage> CarouselViewImages
		{
			get => (List<CarouselImage>) GetValue(CarouselViewImagesProperty);
			set => SetValue(CarouselViewImagesProperty, value);
		}
		
		private void SelectImageCommandEvent(string imageSrc)
		{
			PopupNavigation.Instance.PushAsync(new ImagePopup()
			{
				ImageSrc = ImageSource.FromFile(imageSrc)
			});
		}

		private async void CarImageTapGestureRecognizer_Tapped(object sender, EventArgs e)
		{
			var image = (Image) sender;
			var param = ((TappedEventArgs) e).Parameter;
			
			// Both fades are awaited, so the popup opens only after the 150 ms dim and the 150 ms
			// restore finish.
			await image.FadeTo(0.7, 150);
			await image.FadeTo(1, 150);
			
			SelectImageCommand.Execute(param);
		}

		/// <summary>
		/// No default value is given, so CarouselViewImages stays null until a list is set or
		/// bound.
		/// </summary>
		public static readonly BindableProperty CarouselViewImagesProperty =
			BindableProperty.Create(nameof(CarouselViewImages), typeof(List<CarouselImage>), typeof(CarouselImageView));
	}
}
