/*
 * A round carousel indicator button that shows it is active by filling with its border colour.
 * Both constructors record the starting background so ChangeActiveColorState(false) can restore
 * it.
 */
using Xamarin.Forms;

namespace LORRERA.Custom_Elements
{
    public class CarouselIndicatorButton : Button
    {
        /// <summary>
        /// Set only in the constructors, so later direct BackgroundColor changes are not
        /// remembered.
        /// </summary>
        Color _notActiveBackgroundColor;

        public CarouselIndicatorButton()
        {
            HeightRequest = 24;
            WidthRequest = 24;
            // Half the 24-unit size, so the button draws as a circle.
            CornerRadius = 12;
            BorderWidth = 2;
            BorderColor = Color.Black;
            BackgroundColor = Color.White;
            _notActiveBackgroundColor = Color.White;
        }

        public CarouselIndicatorButton(Color borderColor, Color backgroundColor)
        {
            HeightRequest = 24;
            WidthRequest = 24;
            CornerRadius = 12;
            BorderWidth = 2;
            BorderColor = borderColor;
            BackgroundColor = backgroundColor;
            _notActiveBackgroundColor = backgroundColor;
        }

        public void ChangeActiveColorState(bool newActiveState)
        {
            if (newActiveState)
                BackgroundColor = BorderColor;
            else
                BackgroundColor = _notActiveBackgroundColor;
        }
    }
}
