/*
 * Builds a badge label from an icon glyph plus, unless Mini is set, a caption, and shapes its
 * frame to match. DoLayout does all the work and reruns at construction and on each Mini change.
 */
using Xamarin.Forms;

namespace LORRERA.CustomElements.Tasks
{
    public partial class BadgeTask : ContentView
    {
        #region XML Properties
        /// <summary>
        /// The propertyChanged callback rebuilds the layout when Mini changes through bindings or
        /// XAML, which bypass the CLR setter.
        /// </summary>
        public static readonly BindableProperty MiniProperty = BindableProperty.Create(
          propertyName: "Mini",
          returnType: typeof(bool),
          declaringType: typeof(BadgeTask),
          defaultValue: false,
          defaultBindingMode: BindingMode.TwoWay,
          propertyChanged: (b, o, n) => ((BadgeTask) b).DoLayout());
        public bool Mini
        {
          get { return (bool)GetValue(MiniProperty); }
          set
          {
            SetValue(MiniProperty, value);
            // When the value actually changes, the callback has already run DoLayout, so the
            // layout is built twice.
            this.DoLayout();
          }
        }
        #endregion //XML Properties

        #region Constructors
        public BadgeTask()
        {
          this.InitializeComponent();
          // Must follow InitializeComponent, which creates the MainFrame and MainLabel that
          // DoLayout writes to.
          this.DoLayout();
        }
        #endregion //Constructors

        #region Private Methods
        private void DoLayout()
        {
          // On other platforms fontFamily stays null, so the glyph span uses the default font.
          string fontFamily = null;
          switch (Device.RuntimePlatform)
          {
            case "Android":
                fontFamily = "FontAwesome.otf#FontAwesome";
              break;
            case "iOS":
                fontFamily = "FontAwesome";
              break;
          }
          FormattedString formattedString = new FormattedString();
          formattedString.Spans.Add(new Span() { Text = "\uf005", ForegroundColor = Color.Black, FontSize = 14, FontFamily = fontFamily });
          if (!this.Mini)
          {
            formattedString.Spans.Add(new Span() { Text = " Tarefas adicionais", ForegroundColor = Color.Black, FontSize = 14 });
            this.MainFrame.Padding = new Thickness(4, 2);
            this.MainFrame.CornerRadius = 4;
          }
          else
          {
            this.MainFrame.Padding = new Thickness(2);
            this.MainFrame.CornerRadius = 8;
          }
          this.MainLabel.FormattedText = formattedString;
        }
        #endregion //Private Methods
    }
}
