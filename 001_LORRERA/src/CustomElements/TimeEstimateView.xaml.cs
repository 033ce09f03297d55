/*
 * Lets the user pick a duration in 15-minute steps and hand it off with a start button. The less
 * and more buttons change Minutes within 0 to 360, and RefreshUI then rewrites the label. Time
 * turns the current Minutes into a TimeSpan for callers.
 */
using System;

using DorvoLio.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;

namespace LORRERA.CustomElements
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class TimeEstimateView : ContentView
    {
        /*==============================================*\
        |                                      Methods
        \*==============================================*/

        #region Methods

        public TimeEstimateView ()
        {
            InitializeComponent ();

            // With no OnButtonPressed handler set, the ?. makes a click do nothing.
            this.ButtonStart.Clicked += ( sender , e ) =>
            {
                OnButtonPressed?.Invoke ();
            };

            LessButton.AddCommand ( new Command ( ( ) =>
            {
                // Clamped at 0, so pressing less at 0 leaves it at 0.
                Minutes = Math.Max ( 0 , Minutes - 15 );
                RefreshUI ();
            } ) );

            MoreButton.AddCommand ( new Command ( ( ) =>
            {
                // Capped at six hours: 345 goes to 360, and 360 stays 360.
                Minutes = Math.Min ( 360 , Minutes + 15 );
                RefreshUI ();
            } ) );
        }

        #endregion

        /*==============================================*\
        |                                  View Functions
        \*==============================================*/

        #region View Functions

        private void RefreshUI ()
        {
            // For 75 minutes this shows "1h15min"; D2 pads 5 minutes to "05".
            TimeLabel.Text = string.Format ( "{0:D}h{1:D2}min" , Minutes / 60 , Minutes % 60 );
        }

        #endregion

        /*==============================================*\
        |                                    Properties
        \*==============================================*/

        #region Properties

        public Action OnButtonPressed { get; set; }

        public TimeSpan Time => this.CalculateTime ( );

        private TimeSpan CalculateTime ( )
        {
            // For 90 minutes this builds 1 hour 30 minutes.
            return new TimeSpan ( 0 , Minutes / 60 , Minutes % 60 , 0 );
        }

        /// <summary>
        /// Starts at 0 and changes only through the two buttons, so it stays a multiple of 15.
        /// </summary>
        public int Minutes { private set; get; }

        #endregion
    }
}
