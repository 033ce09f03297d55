/*
 * Hides the navigation bar and keeps its BadgePageModel in a bindable property, so the model can
 * be set or bound through Xamarin.Forms bindings.
 */
using ReactiveUI;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    public partial class BadgePage : ContentPage, IBasePage<BadgePageModel>, IViewFor<BadgePageModel>, IActivatable
    {
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(nameof(ViewModel), typeof(BadgePageModel), typeof(BadgePage), null, BindingMode.OneWay);

        public BadgePage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
        }

        object IViewFor.ViewModel { get; set; }

        public BadgePageModel ViewModel
        {
            // Returns null until a model is assigned, because the property's default value is
            // null.
            get { return (BadgePageModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }
    }
}
