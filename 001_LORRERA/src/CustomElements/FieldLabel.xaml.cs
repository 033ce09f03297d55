/*
 * A stack layout that pairs a title with a value element and is driven by three bindable string
 * properties. The OnPropertyChanged override pushes each changed property into its child control:
 * Title goes to the title label, Value goes to the entry, and FontAttributes is parsed into the
 * enum for the entry.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.CustomElements
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class FieldLabel : StackLayout
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create (nameof (Title), typeof (string), typeof (FieldLabel), string.Empty, BindingMode.OneWay);
        public static readonly BindableProperty ValueProperty = BindableProperty.Create (nameof (Value), typeof (string), typeof (FieldLabel), string.Empty, BindingMode.OneWay);
        /// <summary>
        /// Font attributes are held as text and converted only when this property changes.
        /// </summary>
        public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create (nameof(FontAttributes), typeof (string), typeof (FieldLabel), string.Empty, BindingMode.OneWay);

        public string Title
        {
            get => (string)GetValue (TitleProperty);
            set => SetValue (TitleProperty, value);
        }

        public string Value
        {
            get => (string)GetValue (ValueProperty);
            set => SetValue (ValueProperty, value);
        }

        public string FontAttributes
        {
            get => (string)GetValue (FontAttributesProperty);
            set => SetValue (FontAttributesProperty, value);
        }

        /// <summary>
        /// Only the property named in the notification is copied to its child, so the children keep
        /// their XAML values until the matching property is set.
        /// </summary>
        protected override void OnPropertyChanged (string propertyName = null)
        {
            base.OnPropertyChanged (propertyName);
            if (propertyName == TitleProperty.PropertyName)
            {
                title.Text = Title;
            }

            else if (propertyName == ValueProperty.PropertyName)
            {
                entry.Text = Value;
            }

            // This check stands apart from the Title/Value chain, but a single notification can
            // still match only one of the three names.
            if (propertyName == FontAttributesProperty.PropertyName)
            {
                // Enum.Parse accepts member names such as "Bold" or "Bold, Italic", and it throws
                // for an empty or unknown name.
                entry.FontAttributes = (Xamarin.Forms.FontAttributes)System.Enum.Parse (typeof (Xamarin.Forms.FontAttributes), FontAttributes);
            }
        }

        public FieldLabel ()
        {
            InitializeComponent ();
        }
    }
}
