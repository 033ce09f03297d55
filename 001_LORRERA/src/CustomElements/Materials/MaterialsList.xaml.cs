/*
 * A reusable Xamarin.Forms view that holds a list of materials, an editable flag and two commands
 * for editing or adding a material, all as two-way bindable properties so a page can bind them to
 * its model.
 */
using Xamarin.Forms;
using System.Windows.Input;
using System.Collections.Generic;
using static LORRERA.Services.Responses.VisitaPrestador;

namespace LORRERA.CustomElements.Materials
{
    public partial class MaterialsList : ContentView
    {

        /// <summary>
        /// The default list is one instance shared by every MaterialsList that never assigns
        /// Materials, so adding to it in place changes it for all of them.
        /// </summary>
        public static readonly BindableProperty MaterialsProperty =
            BindableProperty.Create(nameof(Materials), typeof(IList<Material>), typeof(MaterialsList), new List<Material>(), BindingMode.TwoWay);

        public IList<Material> Materials
        {
            get => (IList<Material>)GetValue(MaterialsProperty);
            // With TwoWay binding, a value set here is also pushed back to the bound source.
            set => SetValue(MaterialsProperty, value);
        }


        public static readonly BindableProperty EditableProperty =
            BindableProperty.Create(nameof(Editable), typeof(bool), typeof(MaterialsList), false, BindingMode.TwoWay);

        public bool Editable
        {
            get => (bool)GetValue(EditableProperty);
            set => SetValue(EditableProperty, value);
        }


        /// <summary>
        /// Both command properties default to null until a binding supplies a command.
        /// </summary>
        public static readonly BindableProperty OpenEditMaterialCommandProperty =
            BindableProperty.Create(nameof(OpenEditMaterialCommand), typeof(ICommand), typeof(MaterialsList), null, BindingMode.TwoWay);

        public ICommand OpenEditMaterialCommand
        {
            get => (ICommand)GetValue(OpenEditMaterialCommandProperty);
            set => SetValue(OpenEditMaterialCommandProperty, value);
        }


        public static readonly BindableProperty OpenAddMaterialCommandProperty =
            BindableProperty.Create(nameof(OpenAddMaterialCommand), typeof(ICommand), typeof(MaterialsList), null, BindingMode.TwoWay);

        public ICommand OpenAddMaterialCommand
        {
            get => (ICommand)GetValue(OpenAddMaterialCommandProperty);
            set => SetValue(OpenAddMaterialCommandProperty, value);
        }

        public MaterialsList()
        {
            // Builds the child elements declared in the markup, so it must run before they are
            // used.
            InitializeComponent();
        }
    }
}
