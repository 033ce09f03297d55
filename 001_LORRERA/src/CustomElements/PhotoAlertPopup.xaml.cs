/*
 * A popup whose finish command saves a "don't show again" preference when the checkbox is ticked,
 * then closes the top popup. The tap handler flips that same checkbox, and the command reads its
 * state only when it runs.
 */
using System;
using System.Reactive;
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.XamForms;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;

namespace LORRERA.CustomElements
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotoAlertPopup
    {
        public static readonly Xamarin.Forms.BindableProperty FinishCommandProperty =
            Xamarin.Forms.BindableProperty.Create(nameof(FinishCommand), typeof(ICommand), typeof(PhotoAlertPopup),
                default(ICommand), Xamarin.Forms.BindingMode.TwoWay);

        public ICommand FinishCommand
        {
            get => (ICommand) GetValue(FinishCommandProperty);
            set => SetValue(FinishCommandProperty, value);
        }

        public PhotoAlertPopup()
        {
            InitializeComponent();

            FinishCommand = ReactiveCommand.Create((Unit x) =>
            {
                if (DontShowAgain.IsChecked)
                {
                    // The value is written only when the box is ticked; finishing with it unticked
                    // leaves any earlier stored value in place.
                    Preferences.Set("check_dont_show_distribute", "1");
                }

                // PopAsync is not awaited, so the command returns before the popup finishes
                // closing.
                PopupNavigation.Instance.PopAsync();
                return Unit.Default;
            });
        }

        private void TapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            // Flipping the current state lets a tap outside the checkbox itself tick or untick it.
            DontShowAgain.IsChecked = !DontShowAgain.IsChecked;
        }
    }
}
