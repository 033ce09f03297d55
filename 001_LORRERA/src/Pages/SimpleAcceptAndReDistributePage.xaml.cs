/*
 * Code-behind for a page with no navigation bar that shows and hides a list. One toggle command
 * flips a shared open flag, swaps the chevron label's glyph and sets the list's visibility. The
 * ListBox view and item selection both run that command. It also builds a two-span red label with
 * a platform-specific icon font.
 */
using System;
using System.Windows.Input;
using Rg.Plugins.Popup.Services;
using DorvoLio.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;

namespace LORRERA.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SimpleAcceptAndReDistributePage : ContentPage, IBasePage<SimpleAcceptAndReDistributePageModel>
    {
        /// <summary>
        /// Starts false, so the first toggle opens the list.
        /// </summary>
        bool IsListBoxOpen;
        ICommand ToggleListBoxCommand;
        ICommand TryAcceptCommand;

        public SimpleAcceptAndReDistributePage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            ToggleListBoxCommand = new Command(() => 
            {
                IsListBoxOpen = !IsListBoxOpen;

                VerticalChevron.Text = IsListBoxOpen ? "\uF077" : "\uF078";

                ListBoxList.IsVisible = IsListBoxOpen;
            });

            // The command is assigned just above, so a non-null command is passed here.
            ListBox.AddCommand(ToggleListBoxCommand);
        }

        private FormattedString LabelWithImage(string image, string caption)
        {
            string fontFamily = null;

            // Platforms other than Android and iOS leave the font family null, so the icon span
            // uses the default font.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    fontFamily = "FontAwesome.otf#FontAwesome";
                    break;
                case Device.iOS:
                    fontFamily = "FontAwesome";
                    break;
            }

            FormattedString fs = new FormattedString();

            fs.Spans.Add(new Span() { 

                Text = string.Format("{0} ", image),
                ForegroundColor = Color.Red,
                FontSize = 14,
                FontFamily = fontFamily
            });

            fs.Spans.Add(new Span()
            {
                Text = string.Format($"{caption}"),
                ForegroundColor = Color.Red,
                FontSize = 14
            });

            return fs;
        }

        public SimpleAcceptAndReDistributePageModel ViewModel { get; set; }
        /// <summary>
        /// This explicit implementation has its own backing field, separate from the typed
        /// ViewModel property above.
        /// </summary>
        object ReactiveUI.IViewFor.ViewModel { get; set; }

        void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Reuses the toggle, so picking an item while the list is open hides it.
            ToggleListBoxCommand.Execute(null);
        }
    }
}
