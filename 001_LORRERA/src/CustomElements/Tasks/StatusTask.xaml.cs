/*
 * Xamarin.Forms view, built from compiled XAML, that exposes a bindable Status value that markup
 * and view models can bind to.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.CustomElements.Tasks
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StatusTask : ContentView
    {
        /// <summary>
        /// Defaults to Pending and binds two-way, so a Status change made inside the view flows
        /// back to the bound source.
        /// </summary>
        public static readonly BindableProperty StatusProperty =
            BindableProperty.Create(nameof(Status), typeof(StatusTaskEnum), typeof(StatusTask),
                defaultValue: StatusTaskEnum.Pending, defaultBindingMode: BindingMode.TwoWay);

        public StatusTaskEnum Status
        {
            get => (StatusTaskEnum)GetValue(StatusProperty);
            set => SetValue(StatusProperty, value);
        }

        public StatusTask()
        {
            InitializeComponent();
        }
    }
}
