/*
 * Code-behind for a Xamarin.Forms content page, typed to ViewTaskPageModel through Xamvvm's
 * IBasePage interface.
 */
using DorvoLio.Converters;
using LORRERA.CustomElements;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;

namespace LORRERA.Pages { 
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class ViewTaskPage : ContentPage, IBasePage<ViewTaskPageModel> {
        /// <summary>
        /// Explicit ReactiveUI view-model property that only stores whatever object is assigned.
        /// </summary>
        object ReactiveUI.IViewFor.ViewModel { get; set; }

        public ViewTaskPage() {
            InitializeComponent();
        }
    }
}
