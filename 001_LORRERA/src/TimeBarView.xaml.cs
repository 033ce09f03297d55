/*
 * A reactive view bound to an ITimeAware view model, whose previous and next buttons callers can
 * show or hide.
 */
using ReactiveUI;
using ReactiveUI.XamForms;
using System.Reactive.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LORRERA.Services;

namespace LORRERA
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class TimeBarView : ReactiveContentView<ITimeAware>
	{
		/// <summary>
		/// Reads and writes the button's visibility directly, so the view keeps no separate flag.
		/// </summary>
		public bool HasPreviousButton {
			get => PreviousButton.IsVisible;
			set => PreviousButton.IsVisible = value;
		}

		public bool HasNextButton {
			get => NextButton.IsVisible;
			set => NextButton.IsVisible = value;
		}

		public TimeBarView ()
		{
			InitializeComponent ();
		}
	}
}
