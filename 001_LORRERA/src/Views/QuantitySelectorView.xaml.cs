using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class QuantitySelectorView : ContentView
	{
		public QuantitySelectorView()
		{
			InitializeComponent();
		}

        /// <summary>
        /// Defaults to 0, and TwoWay means the button changes are written back to the bound source
        /// property.
        /// </summary>
        public static readonly BindableProperty QuantityProperty = BindableProperty.Create(nameof(Quantity), typeof(int), typeof(QuantitySelectorView), 0, BindingMode.TwoWay);

        public int Quantity
        {
            get { return (int)GetValue(QuantityProperty); }
            set { SetValue(QuantityProperty, value); }
        }

        void SubtractButton_Clicked(object sender, EventArgs e)
        {
            // Stops at 0. The setter does no clamping, so a bound value outside 0–99 is kept as
            // set.
            if (Quantity > 0)
            {
                Quantity--;
            }
        }

        void AddButton_Clicked(object sender, EventArgs e)
        {
            // Stops at 99, the upper end of the range the buttons allow.
            if (Quantity < 99)
            {
                Quantity++;
            }
        }
    }
}
