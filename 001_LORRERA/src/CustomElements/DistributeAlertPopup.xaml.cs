/*
 * A popup page with a "don't show again" checkbox whose finish command can record a preference
 * flag and then close the popup. The constructor builds the command after the XAML is loaded, and
 * a tap handler toggles the same checkbox the command reads.
 */
using System;
using System.Windows.Input;
using PanCardView;
using ReactiveUI;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Reactive;
using Xamarin.Essentials;
using Rg.Plugins.Popup.Pages;

namespace LORRERA.CustomElements
{
    [XamlCompilationAttribute(XamlCompilationOptions.Compile)]
    public partial class DistributeAlertPopup : PopupPage
    {

        /// <summary>
        /// The default is null, so FinishCommand stays unset until the constructor assigns it.
        /// </summary>
        public static readonly BindableProperty FinishCommandProperty =
            BindableProperty.Create(
                propertyName: "FinishCommand",
                returnType: typeof(ICommand),
                declaringType: typeof(DistributeAlertPopup),
                defaultValue: null,
                defaultBindingMode: BindingMode.TwoWay);

        public ICommand FinishCommand
        {
            get
            {
                return (ICommand)GetValue(FinishCommandProperty);
            }
            set
            {
                SetValue(FinishCommandProperty, value);
            }
        }

        public DistributeAlertPopup()
        {
            InitializeComponent();

            // This must follow InitializeComponent because the command reads DontShowAgain. Its
            // Unit input is ignored.
            FinishCommand = ReactiveUI.ReactiveCommand.Create<Unit, Unit>(x =>
            {
                if (DontShowAgain.IsChecked)
                {
                    // The flag is written only when the box is checked, so leaving it unchecked
                    // never clears a "1" stored earlier.
                    Preferences.Set("check_dont_show_distribute", "1");
                }

                // PopAsync is not awaited, so the command returns before the popup has finished
                // closing.
                Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();

                return Unit.Default;
            });


        }

        private void TapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            // Flipping the current state lets a tap on the gesture's element act like a tap on the
            // checkbox.
            DontShowAgain.IsChecked = !DontShowAgain.IsChecked;
        }

    }
}
