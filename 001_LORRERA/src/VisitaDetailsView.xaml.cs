/*
 * A reusable view shows the details of a visit and exposes three bindable properties, each with a
 * change callback that updates a child element from the view's XAML. HorarioVisivel shows or hides
 * HorarioStack, Valid shows the error element when false, and Horario drives the time picker. When
 * the picker's Time changes, OnTimePickerPropertyChanged writes it back to Horario as text. The
 * constructor builds an icon-font label and hides HorarioStack. A static helper builds red
 * icon-plus-caption labels.
 */
using System;
using System.ComponentModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VisitaDetailsView : ContentView

    {
        /// <summary>
        /// Defaults to false. The callback runs only when the value changes, so the constructor
        /// hides HorarioStack itself to match the default.
        /// </summary>
        public static readonly BindableProperty HorarioVisivelProperty =
            BindableProperty.Create("HorarioVisivel", typeof(bool), typeof(VisitaDetailsView), default(bool),
                BindingMode.OneWay, null, horarioVisivelPropertyChanged);
        public bool HorarioVisivel
        {
            get { return (bool)GetValue(HorarioVisivelProperty); }
            set { SetValue(HorarioVisivelProperty, value); }
        }

        private static void horarioVisivelPropertyChanged(BindableObject bindable, object oldValue, object value)
        {

            var visitaDetailview = bindable as VisitaDetailsView;

            // The new value is cast directly to bool, so it must be a boolean when it is not null.
            if (visitaDetailview.HorarioStack != null && value != null)
            {
                if (visitaDetailview != null)
                {
                    visitaDetailview.HorarioStack.IsVisible = (bool)value;
                }
            }

        }

        /// <summary>
        /// The default "00:00" is never sent to the picker, because the callback only runs on a
        /// change. The picker keeps its own initial time until Horario is set.
        /// </summary>
        public static readonly BindableProperty HorarioProperty =
            BindableProperty.Create("Horario", typeof(string), typeof(VisitaDetailsView), "00:00",
                BindingMode.OneWay, null, horarioPropertyChanged);
        public string Horario
        {
            get { return (string)GetValue(HorarioProperty); }
            set { SetValue(HorarioProperty, value); }
        }

        private static void horarioPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {

            var visitaDetailview = bindable as VisitaDetailsView;

            if (newValue != null)
            {
                if (visitaDetailview != null)
                {
                    // Horario must parse as a TimeSpan, e.g. "08:30" gives 8h30m. Text that does
                    // not parse is ignored. Setting time.Time raises Time, which writes "08:30"
                    // back to Horario; the equal value stops the loop.
                    TimeSpan parsed;
                    if (TimeSpan.TryParse(newValue.ToString(), out parsed))
                        visitaDetailview.time.Time = parsed;
                }
            }

        }

        /// <summary>
        /// Defaults to true. Until Valid changes, the error element keeps whatever visibility the
        /// XAML gives it.
        /// </summary>
        public static readonly BindableProperty ValidProperty =
            BindableProperty.Create("Valid", typeof(bool), typeof(VisitaDetailsView), true,
                BindingMode.OneWay, null, validPropertyChanged);
        public bool Valid
        {
            get { return (bool)GetValue(ValidProperty); }
            set { SetValue(ValidProperty, value); }
        }

        private static void validPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {

            var visitaDetailview = bindable as VisitaDetailsView;

            if (newValue != null)
            {
                if (visitaDetailview != null)
                {
                    // The value is inverted, so setting Valid to false shows the error element and
                    // true hides it.
                    visitaDetailview.error.IsVisible = !(bool)newValue;
                }
            }

        }

        private void OnTimePickerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Notifications for the picker's other properties are ignored, so only a change of the
            // selected time updates Horario.
            if (args.PropertyName == "Time")
            {
                // The colon is escaped because custom TimeSpan formats treat it as a literal only
                // when escaped. For example, 8h05m gives "08:05".
                Horario = time.Time.ToString("hh\\:mm");
            }
        }

        public VisitaDetailsView()
        {
            InitializeComponent();

            //--Warning Icon--
            string fontName = null;
            // Android names the font by asset file plus "#" and family, while iOS uses the family
            // name alone. Other platforms leave the name null and fall back to the default font.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    fontName = "FontAwesome.otf#FontAwesome";
                    break;
                case Device.iOS:
                    fontName = "FontAwesome";
                    break;
                default:
                    break;
            }
            var warninglabel = new FormattedString();
            warninglabel.Spans.Add(
                new Span()
                {
                    Text = ((char)0xf071).ToString(),
                    ForegroundColor = Color.Red,
                    FontSize = 48,
                    FontFamily = fontName
                });

            WarningLabel.FormattedText = warninglabel;
            HorarioStack.IsVisible = false;
        }

        /// <summary>
        /// Builds two red 14pt spans. The first uses the icon font and adds a trailing space as a
        /// separator, while the caption span uses the default font. It uses no instance state.
        /// </summary>
        public static FormattedString LabelWithImage(string image, string caption)
        {

            string fontName = null;
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    fontName = "FontAwesome.otf#FontAwesome";
                    break;
                case Device.iOS:
                    fontName = "FontAwesome";
                    break;
                default:
                    break;
            }
            var lbl = new FormattedString();
            lbl.Spans.Add(
                new Span()
                {
                    Text = image + " ",
                    ForegroundColor = Color.Red,
                    FontSize = 14,
                    FontFamily = fontName
                });
            lbl.Spans.Add(
                new Span()
                {
                    Text = caption,
                    ForegroundColor = Color.Red,
                    FontSize = 14

                });

            // The caller receives a new FormattedString, ready to assign to a label's
            // FormattedText.
            return lbl;
        }

        
    }
}
