/*
 * A Xamarin.Forms content view that exposes a VisitaPrestador through a bindable Visita property,
 * so a containing page can set it by data binding.
 */
using LORRERA.Services.Responses;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.CustomElements
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InformacoesTecnicasView : ContentView
    {
        /// <summary>
        /// The default is null and binding is one-way, so Visita stays null until a binding source
        /// supplies a value.
        /// </summary>
        public static readonly BindableProperty VisitaProperty = BindableProperty.Create(nameof(Visita), typeof(VisitaPrestador), typeof(InformacoesTecnicasView), null, BindingMode.OneWay);

        public VisitaPrestador Visita
        {
            get => (VisitaPrestador)GetValue(VisitaProperty);
            set => SetValue(VisitaProperty, value);
        }

        public InformacoesTecnicasView()
        {
            // Loads the companion XAML; this must run before any named child control is used.
            InitializeComponent();
        }
    }
}
