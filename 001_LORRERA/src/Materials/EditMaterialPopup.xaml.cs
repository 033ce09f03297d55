/*
 * Popup page whose content comes entirely from its compiled XAML markup.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.Materials
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditMaterialPopup : PopupPage
    {
        public EditMaterialPopup()
        {
            // Builds the XAML-declared elements; named controls stay null until this runs.
            InitializeComponent();
        }
    }
}
