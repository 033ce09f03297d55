/*
 * Shows a transient message banner. Assigning a non-empty Message puts it in the label and sets
 * Show, which fades the view in over 250 ms, waits five seconds and then sets Show back to false.
 * Hiding fades out, clears both the label and Message, and leaves the view invisible until the
 * next message.
 */
using System;
using LORRERA.Services;
using Xamarin.Forms;

namespace LORRERA
{
	public partial class NotificationMessageView : ContentView
    {
        public NotificationMessageView ()
		{
			InitializeComponent ();
        }

        public static readonly BindableProperty ShowProperty = BindableProperty.Create("Show", typeof(bool), typeof(NotificationMessageView), false, propertyChanged: OnPropertyChangedShow);
        public bool Show
        {
            get { return (bool)GetValue(ShowProperty); }
            set { SetValue(ShowProperty, value); }
        }
        private static async void OnPropertyChangedShow(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (NotificationMessageView)bindable;
            if ((bool)newValue)
            {
                control.IsVisible = true;
                await control.FadeTo(1, 250);

                // A message arriving during this wait only changes the text, because Show is
                // already true and its handler does not run again. This wait still hides the
                // banner when it ends.
                await System.Threading.Tasks.Task.Delay(5000);
                control.Show = false;
            }
            else
            {
                await control.FadeTo(0, 250);
                // The label is cleared before Message so that the resulting Message change equals
                // the label text and does not set Show again.
                control.lblMessage.Text = string.Empty;
                control.Message = string.Empty;
                control.IsVisible = false;
            }
        }

        public static readonly BindableProperty MessageProperty = BindableProperty.Create("Message", typeof(string), typeof(NotificationMessageView), string.Empty, propertyChanged: OnPropertyChangedMessage);
        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }
        private static void OnPropertyChangedMessage(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (NotificationMessageView)bindable;
            var value = (string)newValue;
            // Setting the text already shown does nothing, so repeating the same message does not
            // restart the banner.
            if (value != control.lblMessage.Text)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    control.lblMessage.Text = value; 
                    control.Show = true;
                }
                else
                    control.Show = false;
            }
        }

        public NotificacaoData Data
        {
            get { return (NotificacaoData)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }
        /// <summary>
        /// The two-way binding lets a value set on the view flow back to the bound source. The show
        /// and hide logic does not use it.
        /// </summary>
        public static readonly BindableProperty DataProperty = BindableProperty.Create("Data", typeof(NotificacaoData), typeof(NotificationMessageView), null, BindingMode.TwoWay);
    }
}
