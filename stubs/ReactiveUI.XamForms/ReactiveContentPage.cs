// Stand-in for the ReactiveUI.XamForms package (not served here): ReactiveContentPage<TViewModel>, a
// ContentPage that is an IViewFor<TViewModel>; ViewModel is a BindableProperty kept in step with BindingContext.
// Written from the app's pages (StartPage, UpdateStatusPage, ChecklistPage, ... and their XAML roots).
using Xamarin.Forms;

namespace ReactiveUI.XamForms
{
    public class ReactiveContentPage<TViewModel> : ContentPage, IViewFor<TViewModel> where TViewModel : class
    {
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(
            nameof(ViewModel), typeof(TViewModel), typeof(ReactiveContentPage<TViewModel>), null,
            propertyChanged: (b, _, vm) => ((ReactiveContentPage<TViewModel>)b).OnViewModelChanged(vm));

        bool _fromBindingContext;

        // Runs before any subclass constructor, so `this.WhenActivated(...)` there finds the activation fetcher.
        static ReactiveContentPage() => XamFormsActivationFetcher.Register();

        public TViewModel ViewModel
        {
            get => (TViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TViewModel)value;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            _fromBindingContext = true;
            try { ViewModel = BindingContext as TViewModel; }
            finally { _fromBindingContext = false; }
        }

        void OnViewModelChanged(object viewModel)
        {
            if (!_fromBindingContext && !ReferenceEquals(BindingContext, viewModel))
                BindingContext = viewModel;
        }
    }
}
