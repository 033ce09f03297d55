/*
 * A reusable Xamarin.Forms view whose layout comes from its compiled XAML; a page can bind to it
 * to switch editing on and off and to supply the command used to edit a material.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace LORRERA.CustomElements.Materials
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MaterialCell : ContentView
    {
        /// <summary>
        /// Defaults to false; TwoWay lets a value set inside the view flow back to the bound
        /// source.
        /// </summary>
        public static readonly BindableProperty EditableProperty = BindableProperty.Create(nameof(Editable), typeof(bool), typeof(MaterialCell), false, BindingMode.TwoWay);
        /// <summary>
        /// Defaults to null until a page binds a command.
        /// </summary>
        public static readonly BindableProperty OpenEditMaterialCommandProperty = BindableProperty.Create(nameof(OpenEditMaterialCommand), typeof(System.Windows.Input.ICommand), typeof(MaterialCell), null, BindingMode.TwoWay);

        public bool Editable
        {
            get => (bool)GetValue(EditableProperty);
            set => SetValue(EditableProperty, value);
        }
        public System.Windows.Input.ICommand OpenEditMaterialCommand
        {
            get => (System.Windows.Input.ICommand)GetValue(OpenEditMaterialCommandProperty);
            set => SetValue(OpenEditMaterialCommandProperty, value);
        }

        public MaterialCell()
        {
            // Builds the elements declared in the XAML, so they exist only after this call.
            InitializeComponent();
        }
    }
}
