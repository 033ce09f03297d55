/*
 * A popup that offers calling the centre, opening a chat or closing. The host page binds
 * CallCentralCommand and OpenChatCommand, and the popup's own buttons use wrapper commands that
 * run the bound command and then clear the popup stack. All three wrappers are built in the
 * constructor before InitializeComponent.
 */
using System;
using ReactiveUI;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactCASPopup : PopupPage
    {

        /// <summary>
        /// Defaults to null, so when nothing is bound the wrapper below only closes the popup.
        /// </summary>
        public static readonly BindableProperty CallCentralCommandProperty =
            BindableProperty.Create(
                nameof(CallCentralCommand),
                typeof(System.Windows.Input.ICommand),
                typeof(ContactCASPopup),
                null,
                BindingMode.OneWay);

        public System.Windows.Input.ICommand CallCentralCommand
        {
            get { return (System.Windows.Input.ICommand)GetValue(CallCentralCommandProperty); }
            set { SetValue(CallCentralCommandProperty, value); }
        }

        public static readonly BindableProperty OpenChatCommandProperty =
            BindableProperty.Create(
                nameof(OpenChatCommand),
                typeof(System.Windows.Input.ICommand),
                typeof(ContactCASPopup),
                null,
                BindingMode.OneWay);

        public System.Windows.Input.ICommand OpenChatCommand
        {
            get { return (System.Windows.Input.ICommand)GetValue(OpenChatCommandProperty); }
            set { SetValue(OpenChatCommandProperty, value); }
        }

        /// <summary>
        /// These have no change notification, so they must be assigned before InitializeComponent
        /// for the XAML bindings to see them.
        /// </summary>
        public System.Windows.Input.ICommand CloseCommand { get; set; }
        public System.Windows.Input.ICommand OpenChatAndClosePopupCommand { get; set; }
        public System.Windows.Input.ICommand CallCentralAndClosePopupCommand { get; set; }

        public ContactCASPopup()
        {
            // ICommand.Execute returns void, so closing does not wait for any asynchronous work
            // started by the bound command.
            CallCentralAndClosePopupCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
            {
                if (CallCentralCommand != null)
                    CallCentralCommand.Execute(null);
                // PopAllAsync removes every popup on the stack, not only this one, with animation.
                await PopupNavigation.Instance.PopAllAsync(true);
            }, null, null);

            OpenChatAndClosePopupCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
            {
                if (OpenChatCommand != null)
                    OpenChatCommand.Execute(null);
                await PopupNavigation.Instance.PopAllAsync(true);
            }, null, null);

            CloseCommand = ReactiveUI.ReactiveCommand.CreateFromTask(() => PopupNavigation.Instance.PopAllAsync(true),null, null);

            // Runs after the commands exist, because the bindings read them only once.
            InitializeComponent();
        }
    }
}
