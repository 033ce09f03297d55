using Xamarin.Forms;
using Xamvvm;

namespace LORRERA.Pages
{
    public partial class EditTaskPage : ContentPage, IBasePage<EditTaskPageModel>
    {
        /// <summary>
        /// Xamvvm pairs this page with EditTaskPageModel through IBasePage.
        /// </summary>
        public EditTaskPage()
        {
            // Builds the XAML tree; bindings resolve against EditTaskPageModel.
            InitializeComponent();
        }
    }
}
