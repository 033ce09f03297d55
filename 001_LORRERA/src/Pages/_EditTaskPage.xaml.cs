/*
 * Code-behind for the task-editing page, typed to EditTaskPageModel, that builds its XAML-declared
 * controls on construction.
 */
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA.Pages
{
    public partial class EditTaskPage : ContentPage, IBasePage<EditTaskPageModel>
    {
        /// <summary>
        /// Auto-property that stores the view model as a plain object.
        /// </summary>
        object ReactiveUI.IViewFor.ViewModel { get; set; }

        public EditTaskPage()
        {
            InitializeComponent();
        }
    }
}
