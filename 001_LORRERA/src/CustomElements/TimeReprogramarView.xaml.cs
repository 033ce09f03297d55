/*
 * Lets the user choose a duration in 15-minute steps from 0 to 360 minutes, shows it as hours and
 * minutes, and forwards start-button presses to the OnButtonPressed callback.
 */
using System;
using DorvoLio.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.CustomElements
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimeReprogramarView : ContentView
    {
        public Action OnButtonPressed { get; set; }

        public TimeSpan Time
        {
            get { return CalculateTime(); }
        }

        private TimeSpan CalculateTime()
        {
            // Splits the minute count into hours and minutes, for example 135 gives 2 h 15 min.
            return new TimeSpan(0, Minutes / 60, Minutes % 60, 0);
        }

        public int Minutes { get; private set; } = 0;

        public TimeReprogramarView()
        {
            InitializeComponent();
            ButtonStart.Clicked += delegate
            {
                if (OnButtonPressed != null)
                    OnButtonPressed();
            };
            LessButton.AddCommand(new Command(() =>
            {
                Minutes = Math.Max(0, Minutes - 15);
                RefreshUI();
            }));

            MoreButton.AddCommand(new Command(() =>
            {
                // Caps at 360 minutes, which is six hours; the less button stops at zero.
                Minutes = Math.Min(360, Minutes + 15);
                RefreshUI();
            }));
        }

        private void RefreshUI()
        {
            // For 135 minutes this shows 2h15min, because D2 pads the minutes to two digits.
            TimeLabel.Text = $"{Minutes / 60:D}h{(Minutes % 60):D2}min";
        }
    }
}
