/*
 * A selectable pill-shaped frame, laid out partly in XAML, exposing bindable Text, Selected and
 * SelectPill properties. Changing Selected switches between a black background with white label
 * text and a white background with black label text. Both the static change callback and the CLR
 * setter touch Label, which exists only after InitializeComponent has run.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.Custom_Elements
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CheckListPill : Frame
    {
        /// <summary>
        /// Defaults to two-way binding, so a bound source also receives values written on the
        /// control.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create(
        "Text",
        typeof(string),
        typeof(CheckListPill),
        default(string),
        defaultBindingMode: BindingMode.TwoWay
        );

        public static readonly BindableProperty SelectedProperty = BindableProperty.Create(
        "Selected",
        typeof(bool),
        typeof(CheckListPill),
        null,
        defaultBindingMode: BindingMode.TwoWay,
        propertyChanged: OnSelectedChanged
        );

        /// <summary>
        /// Runs on every value change, including ones made by bindings that bypass the Selected
        /// setter, so the colours follow the bound value. For example, binding true gives a black
        /// pill with white text.
        /// </summary>
        private static void OnSelectedChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var pill = (CheckListPill)bindable;
            bool value = (bool)newValue;
            pill.BackgroundColor = value ? Color.Black : Color.White;
            pill.Label.TextColor = value ? Color.White : Color.Black;
        }

        public static readonly BindableProperty SelectPillProperty = BindableProperty.Create(
        "SelectPill",
        typeof(ICommand),
        typeof(CheckListPill),
        default(ICommand),
        defaultBindingMode: BindingMode.TwoWay
        );

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public bool Selected
        {
            get => (bool)GetValue(SelectedProperty);
            // A selected pill is black with white text and an unselected one is white with black
            // text. Colours change whenever the property value changes.
            set
            {
                SetValue(SelectedProperty, value);
                this.BackgroundColor = value == true ? Color.Black : Color.White;
                Label.TextColor = value == true ? Color.White : Color.Black;
            }
        }

        public ICommand SelectPill
        {
            get => (ICommand)GetValue(SelectPillProperty);
            set => SetValue(SelectPillProperty, value);
        }

        public CheckListPill()
        {
            // Builds the XAML tree and assigns Label, which the colour updates dereference.
            InitializeComponent();
        }
    }
}
