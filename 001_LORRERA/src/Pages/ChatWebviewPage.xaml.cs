/*
 * Shows a chat page with its navigation bar hidden and switches the Android soft-keyboard mode
 * while it is visible: resize on appearing, pan on disappearing. The page model is held in a
 * bindable property, so XAML bindings and ReactiveUI can both read it.
 */
using System;
using ReactiveUI;
using LORRERA.PageModels;
using Xamarin.Forms;
using Xamvvm;
using AndroidSpecific = Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

namespace LORRERA.Pages
{
    public partial class ChatWebviewPage : ContentPage, IBasePage<ChatWebviewPageModel>, IViewFor<ChatWebviewPageModel>, IViewFor, IActivatable
    {
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(nameof(ViewModel), typeof(ChatWebviewPageModel), typeof(ChatWebviewPage), null, BindingMode.OneWay);

        public ChatWebviewPage()
        {
            void OnAppearingHandler(object sender, EventArgs eventArgs)
            {
                // Resize shrinks the window to fit above the keyboard, so content near the bottom
                // stays in view while typing.
                AndroidSpecific.Application.SetWindowSoftInputModeAdjust(Application.Current, AndroidSpecific.WindowSoftInputModeAdjust.Resize);
            }

            void OnDisappearingHandler(object sender, EventArgs eventArgs)
            {
                // Setting pan on leaving keeps later pages from inheriting the resize mode.
                AndroidSpecific.Application.SetWindowSoftInputModeAdjust(Application.Current, AndroidSpecific.WindowSoftInputModeAdjust.Pan);
            }

            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            Appearing += OnAppearingHandler;
            Disappearing += OnDisappearingHandler;
        }

        /// <summary>
        /// This non-generic view model is its own stored value, not backed by ViewModelProperty.
        /// </summary>
        object IViewFor.ViewModel { get; set; }

        public ChatWebviewPageModel ViewModel
        {
            get => (ChatWebviewPageModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
    }
}
