// Stand-in for the ReactiveUI.XamForms package (not served here): ReactiveContentView<TViewModel>, a
// ContentView that is an IViewFor<TViewModel>; ViewModel is a BindableProperty kept in step with BindingContext
// (a BindingContext of another type leaves ViewModel null and is not overwritten). Written from the app's views
// (DraggableCell, PhotosView, TimeBarView, GridHorariosView, ConfirmarServicoView).
using Xamarin.Forms;

namespace ReactiveUI.XamForms
{
    public class ReactiveContentView<TViewModel> : ContentView, IViewFor<TViewModel> where TViewModel : class
    {
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(
            nameof(ViewModel), typeof(TViewModel), typeof(ReactiveContentView<TViewModel>), null,
            propertyChanged: (b, _, vm) => ((ReactiveContentView<TViewModel>)b).OnViewModelChanged(vm));

        bool _fromBindingContext;

        static ReactiveContentView() => XamFormsActivationFetcher.Register();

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
