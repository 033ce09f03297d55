/*
 * Fills the stkIndicatorButtons layout with a row of indicator buttons and keeps one of them
 * marked active. SetupIndicator must run before SetNewActiveButton, because SetNewActiveButton
 * indexes into the children it created and reads the stored active index. Button colors come from
 * the two bindable properties and are read when the buttons are created.
 */
using LORRERA.Custom_Elements;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CarouselIndicatorView : ContentView
    {
        /// <summary>
        /// Index of the child currently marked active; set to 0 by SetupIndicator.
        /// </summary>
        int _currentActiveButton;
        /// <summary>
        /// Defaults are a black border and a white background, both with two-way binding.
        /// </summary>
        public static readonly BindableProperty ButtonBorderColorProperty = BindableProperty.Create(nameof(ButtonBorderColor), typeof(Color), typeof(CarouselIndicatorView), Color.Black, BindingMode.TwoWay);
        public static readonly BindableProperty ButtonBackgroundColorProperty = BindableProperty.Create(nameof(ButtonBackgroundColor), typeof(Color), typeof(CarouselIndicatorView), Color.White, BindingMode.TwoWay);
        public CarouselIndicatorView()
        {

            InitializeComponent();
        }

        public Color ButtonBorderColor
        {
            get
            {
                return (Color)GetValue(ButtonBorderColorProperty);
            }
            set
            {
                SetValue(ButtonBorderColorProperty, value);
            }
        }

        public Color ButtonBackgroundColor
        {
            get
            {
                return (Color)GetValue(ButtonBackgroundColorProperty);
            }
            set
            {
                SetValue(ButtonBackgroundColorProperty, value);
            }
        }

        /// <summary>
        /// A count below 1 is rejected because the first child is marked active right after
        /// creation. New buttons are added after any children already present.
        /// </summary>
        public void SetupIndicator(int buttonsCount)
        {
            if(buttonsCount < 1)
            {
                throw new System.Exception("The buttons count of the indicator view can't be less than 1!");
            }
            else 
            {
                // BatchBegin and BatchCommit group the additions into a single batch of layout
                // updates.
                stkIndicatorButtons.BatchBegin();
                for (int i = 0; i < buttonsCount; i++)
                {
                    stkIndicatorButtons.Children.Add(new CarouselIndicatorButton(ButtonBorderColor, ButtonBackgroundColor));
                }
                stkIndicatorButtons.BatchCommit();
                (stkIndicatorButtons.Children[0] as CarouselIndicatorButton).ChangeActiveColorState(true);
                _currentActiveButton = 0;
            }
        }

        /// <summary>
        /// Turns off the old active button, then turns on the new one. newPosition must be a valid
        /// child index: with 3 buttons, 0 to 2.
        /// </summary>
        public void SetNewActiveButton(int newPosition)
        {
            (stkIndicatorButtons.Children[_currentActiveButton] as CarouselIndicatorButton).ChangeActiveColorState(false);
            (stkIndicatorButtons.Children[newPosition] as CarouselIndicatorButton).ChangeActiveColorState(true);

            _currentActiveButton = newPosition;
        }
        
    }
}
