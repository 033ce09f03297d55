/*
 * Label subclass that only stores extra styling values as bindable properties: background, border
 * and curved-background colors, a label height and a corner radius. Each has a plain CLR wrapper
 * over GetValue and SetValue, and the class has no drawing or layout logic of its own.
 */
using Xamarin.Forms;
using Xamvvm;

namespace XFCurvedCornersLabelControl
{
    public class CurvedCornersLabel : Label
    {
        /// <summary>
        /// Hides Label's inherited BackgroundColor with a separate bindable property whose default
        /// is White. Assigning it through a CurvedCornersLabel reference sets this property, not
        /// the inherited one.
        /// </summary>
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(propertyName: nameof(BackgroundColor),
            returnType: typeof(Color),
            declaringType: typeof(Color),
            defaultValue: Color.White);


        public Color BackgroundColor
        {
            get { return (Color)this.GetValue(BackgroundColorProperty); }
            set { this.SetValue(BackgroundColorProperty, value); }
        }

        /// <summary>
        /// The default is written as 0d because the return type is double.
        /// </summary>
        public static readonly BindableProperty labelHeightProperty = BindableProperty.Create(propertyName: nameof(LabelHeight),
            returnType: typeof(double),
            declaringType: typeof(int),
            defaultValue: 0d);


        public double LabelHeight
        {
            get { return (double)GetValue(labelHeightProperty); }
            set { this.SetValue(labelHeightProperty, value); }
        }

        /// <summary>
        /// Default is Transparent.
        /// </summary>
        public static readonly BindableProperty borderColorProperty = BindableProperty.Create(propertyName: nameof(BorderColor),
            returnType: typeof(Color),
            declaringType: typeof(Color),
            defaultValue: Color.Transparent);

        public Color BorderColor
        {
            get { return (Color)this.GetValue(borderColorProperty); }
            set { this.SetValue(borderColorProperty, value); }
        }

        /// <summary>
        /// Default is Color.Default.
        /// </summary>
        public static readonly BindableProperty CurvedBackgroundColorProperty = BindableProperty.Create(nameof(CurvedBackgroundColor),
            typeof(Color), typeof(CurvedCornersLabel), Color.Default);

        public Color CurvedBackgroundColor
        {
            get { return (Color)this.GetValue(CurvedBackgroundColorProperty); }
            set { this.SetValue(CurvedBackgroundColorProperty, value); }
        }

        /// <summary>
        /// Default is 0d, matching the double return type.
        /// </summary>
        public static readonly BindableProperty CurvedCornerRadiusProperty = BindableProperty.Create(nameof(CurvedCornerRadius),
            typeof(double), typeof(CurvedCornersLabel), 0d);

        public double CurvedCornerRadius
        {
            get { return (double)GetValue(CurvedCornerRadiusProperty); }
            set { this.SetValue(CurvedCornerRadiusProperty, value); }
        }
    }
}
