/*
 * Builds a header bar for pages in code. InitPanel reads the public properties set beforehand
 * (header text, icon, back and help flags, background color) and builds a Grid holding a centre
 * action frame plus optional round back and help buttons, all in one cell and placed only by
 * alignment. It then calls UpdateContent, which picks icon colors from the background color and,
 * when the panel already holds a Grid as Content, turns the action frame into a yellow card whose
 * icon is chosen from ExtensionHelper.currentTipoBarra. The properties are read only while
 * InitPanel runs, so they must be set before the call; later changes show only after another call.
 * RootPagePanel replaces this layout with a centred header row below a light yellow band.
 */
using System;
using System.Threading.Tasks;
using LORRERA.Helpers;
using ImageCircle.Forms.Plugin.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using CustomLabel = LORRERA.ExtendedLabel;

namespace LORRERA.CustomElements
{
    /// <summary>
    /// Page panel.
    /// </summary>
    public partial class PagePanel : ContentView
    {
        #region Fields

        /// <summary>
        /// Root of the panel's layout. InitPanel creates it and assigns it as Content at the very
        /// end; RootPagePanel builds its own.
        /// </summary>
        protected Grid mainContainer;
        /// <summary>
        /// Frame holding either the header text or the bar-page card. DismissHeaderAction and
        /// ShowHeaderAction only toggle its visibility, so InitPanel must have created it before
        /// either is called.
        /// </summary>
        protected Frame actionButton;

        /// <summary>
        /// Created only when HasHelpButton was true while InitPanel ran, otherwise null;
        /// UpdateContent checks for null before restyling it.
        /// </summary>
        protected ImageCircleButton panelHelpButton;
        /// <summary>
        /// Created only when HasBackButton was true while InitPanel ran.
        /// </summary>
        protected ImageCircleButton panelBackButton;

        protected double PanelHeight = 56;
        /// <summary>
        /// Side of the help button in its normal layout. Its inner image is requested 6 units
        /// smaller, which is 40 with this default.
        /// </summary>
        protected double PanelHelpHeight = 46;
        /// <summary>
        /// Side of the back button. Its inner image is requested at this value minus 6, which is 36
        /// with this default.
        /// </summary>
        protected double PanelBackButtonHeight = 42;

        #endregion

        #region Events

        /// <summary>
        /// Occurs when back tapped.
        /// </summary>
        public event EventHandler BackTapped;
        /// <summary>
        /// Occurs when help tapped.
        /// </summary>
        public event EventHandler HelpTapped;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the text of the header.
        /// </summary>
        /// <value>The text.</value>
        public string HeaderText { get; set; }

        /// <summary>
        /// Gets or sets the name of the bar.
        /// </summary>
        /// <value>The name of the bar.</value>
        public string BarName { get; set; }

        /// <summary>
        /// Gets or sets the help text.
        /// </summary>
        /// <value>The text.</value>
        public string HelpText { get; set; }

        /// <summary>
        /// Gets or sets the header icon.
        /// </summary>
        /// <value>The icon.</value>
        public string HeaderIcon { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether help button visible.
        /// </summary>
        /// <value><c>true</c> if has help button; otherwise, <c>false</c>.</value>
        public bool HasHelpButton { get; set; } = false;

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="T:LORRERA.CustomElements.PagePanel"/> back button visible.
        /// </summary>
        /// <value><c>true</c> if has back button; otherwise, <c>false</c>.</value>
        public bool HasBackButton { get; set; } = true;

        /// <summary>
        /// Gets or sets the color of the background.
        /// </summary>
        /// <value>The color of the background.</value>
        public Color BackgroundColor { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Init this instance.
        /// </summary>
        public void InitPanel()
        {
            // Zero padding and margin let the grid fill the panel edge to edge.
            this.Padding = 0;
            this.Margin = 0;

            // Row 0 takes all remaining height (star) and holds every control InitPanel adds. Row
            // 1 is sized to its content and stays empty here.
            var mainDefinition = new RowDefinition();
            mainDefinition.Height = new GridLength(1, GridUnitType.Star);

            // A new grid is made on each call, so calling InitPanel again rebuilds the whole
            // layout and drops the old controls.
            mainContainer = new Grid()
            {
                ColumnSpacing = 0,
                RowSpacing = 0,
                BackgroundColor = Color.Transparent
            };
            mainContainer.RowDefinitions.Add(mainDefinition);

            var itemsDefinition = new RowDefinition()
            {
                Height = GridLength.Auto
            };
            mainContainer.RowDefinitions.Add(itemsDefinition);

            var headerLabel = new Label()
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White,
                Text = HeaderText
            };
            // Device.OnPlatform takes the iOS, Android and then Windows values, giving 13, 14 and
            // 15 points.
            headerLabel.FontSize = Device.OnPlatform(13, 14, 15);

            // Starts hidden. UpdateContent hides it again and shows it only for the bar-page
            // layout; otherwise ShowHeaderAction must reveal it.
            actionButton = new Frame()
            {
                BackgroundColor = Color.Red,
                CornerRadius = 4,
                IsVisible = false,
                Padding = new Thickness(4),
                Content = headerLabel,
                HasShadow = false,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center

            };

            // Every control goes into cell (0,0), so they overlap and are placed only by
            // alignment: the back button at Start, the action frame and help button at End.
            mainContainer.Children.Add(actionButton, 0, 0);

            // Read only at this moment; HasBackButton defaults to true.
            if(HasBackButton)
            {
                panelBackButton = new ImageCircleButton()
                {
                    HeightRequest = PanelBackButtonHeight,
                    WidthRequest = PanelBackButtonHeight,
                    Image = "back_icon.png",
                    BackgroundColor = BackgroundColor,
                    HorizontalOptions = LayoutOptions.Start,
                    ImageSource = ImageSource.FromResource(ImageResources.resource_namespace + "back_icon.png"),
                    BorderThickness = 3,
                    BorderColor = Color.FromHex("CBC304"),
                    VerticalOptions = LayoutOptions.Center,
                    Padding = new Thickness(16),
                    Aspect = Aspect.AspectFit
                };

                // Left inset is 28 on Android and 16 on every other platform.
                if ( Device.OS == TargetPlatform.Android ){
                    panelBackButton.Margin = new Thickness( 28, 0, 0, 0 );
                } else {
                    panelBackButton.Margin = new Thickness( 16, 0, 0, 0 );
                }

                // Takes BackImageUrl as it stands now. UpdateContent, which sets it from the
                // background color, runs later in this method.
                panelBackButton.Content = new Image()
                {
                    HeightRequest = PanelBackButtonHeight - 6,
                    WidthRequest = PanelBackButtonHeight - 6,
                    Source = ImageSource.FromResource(ImageResources.resource_namespace + BackImageUrl)
                };

                mainContainer.Children.Add(panelBackButton, 0, 0);
            }

            // Read only at this moment; HasHelpButton defaults to false.
            if(HasHelpButton)
            {
                // Right margin is 16 on iOS, 28 on Android and 0 elsewhere. On Android,
                // UpdateContent later changes it to 16.
                panelHelpButton = new ImageCircleButton()
                {
                    BackgroundColor = this.BackgroundColor,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center,
                    Padding = 0,
                    Aspect = Aspect.AspectFit,
                    BorderThickness = 3,
                    BorderColor = Color.White,
                    Margin = new Thickness(0, 0, Device.OnPlatform(16, 28, 0), 0),
                    HeightRequest = PanelHelpHeight,
                    WidthRequest = PanelHelpHeight
                };

                panelHelpButton.Content = new Image()
                {
                    HeightRequest = PanelHelpHeight - 6,
                    WidthRequest = PanelHelpHeight - 6,
                    Source = ImageSource.FromResource(ImageResources.resource_namespace + "help_oval.png")
                };

                mainContainer.Children.Add(panelHelpButton, 0, 0);
            }

            // A header icon swaps the frame's plain label for a row of icon and text. HeaderText
            // is copied into the new label at this moment.
            if(!string.IsNullOrEmpty(HeaderIcon))
            {
                var headerIconLabel = new Image()
                {
                    HeightRequest = 22,
                    WidthRequest = 22,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    Source = ImageSource.FromResource(ImageResources.resource_namespace + HeaderIcon)
                };

                actionButton.Content = new StackLayout() {
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    Padding = new Thickness(16, 12),

                    Children = {
                        headerIconLabel,
                        new CustomLabel()
                        {
                            HorizontalOptions = LayoutOptions.Start,
                            VerticalOptions = LayoutOptions.Center,
                            FontAttributes = FontAttributes.Bold,
                            TextColor = Color.White,
                            FontSize = 14,
                            Text = HeaderText,
                            FontFamily = Device.OnPlatform("Arial Rounded MT", "Arial Rounded MT Bold", "")
                        }
                    }
                };
            }

            // Runs before Content is replaced below, so IsBarPage inside it sees whatever Content
            // held beforehand, for instance the Grid left by an earlier InitPanel call.
            this.UpdateContent();

            this.Content = mainContainer;
        }

        /// <summary>
        /// Dismisses the header action.
        /// </summary>
        public void DismissHeaderAction()
        {
            // Throws NullReferenceException if InitPanel has not yet created actionButton.
            actionButton.IsVisible = false;
        }

        /// <summary>
        /// Shows the header action.
        /// </summary>
        public void ShowHeaderAction()
        {
            // Changes only visibility; the frame's content and colors stay as InitPanel and
            // UpdateContent left them.
            actionButton.IsVisible = true;
        }

        /// <summary>
        /// Derives the back and help colors and the back image from BackgroundColor, then restyles
        /// the action frame and help button for either the bar-page or the normal layout. Example:
        /// on a bar page with a white background, HelpIconColor ends up Transparent, and the help
        /// button shrinks to 32 with no border.
        /// </summary>
        void UpdateContent()
        {
            DismissHeaderAction();
            // This is an exact equality check with Color.White, so an off-white background takes
            // the else branch.
            if (BackgroundColor == Color.White)
            {
                this.BackIconColor = Color.FromHex(ColorString.yellow);
                this.BackImageUrl = "back_circle_yellow.png";
            }
            else
            {
                    this.BackIconColor = Color.White;
                    this.BackImageUrl = "back_icon.png";
            }

            // Yellow on a white background, white on any other; this may be overridden to
            // Transparent further down.
            HelpIconColor = BackgroundColor == Color.White
                ? Color.FromHex(ColorString.yellow)
                : Color.White;

            // The bar-page layout replaces whatever the frame held (the header label or the icon
            // row) with a yellow card. It also removes the outer frame's red fill, corners and
            // padding.
            if (IsBarPage())
            {
                ShowHeaderAction();
                actionButton.BackgroundColor = Color.Transparent;
                actionButton.CornerRadius = 0;
                actionButton.Padding = 0;

                // Its Source is set again by the switch below, and this first value matches the
                // default case. The right margin is 10 on iOS and 0 elsewhere.
                var headerIconLabel = new Image()
                {
                    HeightRequest = 24,
                    WidthRequest = 24,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start,
                    Source = ImageSource.FromResource(ImageResources.resource_namespace + "imagem_local.png"),
                    Margin = new Thickness(16, 0, Device.OnPlatform(10, 0, 0), 0)
                };

                var wrapper = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    Padding = new Thickness(16, 0),
                    Children =
                    {
                        new StackLayout
                        {
                            // Horizontal row of the place-type icon and a label whose formatted
                            // text comes from ExtensionMethods.LabelWithIcon.
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.Start,
                            VerticalOptions = LayoutOptions.FillAndExpand,

                            Children =
                            {
                                headerIconLabel,
                                new CustomLabel()
                                {
                                    FormattedText = ExtensionMethods.LabelWithIcon("fa-map-marker-alt", "11").FormattedText,
                                    VerticalOptions = LayoutOptions.Center,
                                    FontSize = 14,
                                    HorizontalOptions = LayoutOptions.Start,
                                    HeightRequest = 24,
                                    WidthRequest = 24,
                                    TextColor = Color.White,
                                    LineBreakMode = LineBreakMode.TailTruncation,
                                    FontFamily = Device.OnPlatform("Arial Rounded MT", "Arial Rounded MT Bold", "")
                                }
                            }
                        },
                    }
                };

                // Values 1 and 3 each select their own image. Every other value falls to the
                // default image.
                switch (ExtensionHelper.currentTipoBarra)
                {
                    case 1:
                    headerIconLabel.Source = ImageSource.FromResource(ImageResources.resource_namespace + "imagem_bar.png");
                    break;

                    case 3:
                    headerIconLabel.Source = ImageSource.FromResource(ImageResources.resource_namespace + "imagem_restaurante.png");
                    break;

                    default:
                    headerIconLabel.Source = ImageSource.FromResource(ImageResources.resource_namespace + "imagem_local.png");
                    break;
                }


                // Yellow card aligned to the bottom and end of the action frame; it becomes the
                // frame's only content.
                var descriptionFrame = new Frame()
                {
                    BackgroundColor = Color.FromHex(ColorString.yellow),
                    CornerRadius = 4,
                    Padding = new Thickness(16, 10, 16, 10),

                    Content = wrapper,
                    HasShadow = false,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.End
                };

                actionButton.Content = descriptionFrame;
            }

            // On a bar page with a white background, the help button's fill becomes transparent,
            // because it is taken from HelpIconColor below.
            if ((BackgroundColor == Color.White) && (IsBarPage()))
            {
                HelpIconColor = Color.Transparent;
            }

            // Both are checked because the flag may have changed since InitPanel built or skipped
            // the button.
            if (HasHelpButton && panelHelpButton != null)
            {
                // No border on a white background and a 3-unit border otherwise, in both layouts.
                panelHelpButton.BorderThickness = (BackgroundColor == Color.White) ? 0 : 3;


                if(IsBarPage())
                {
                    // Bar layout is a 32-unit square filled with HelpIconColor: white on a colored
                    // background, transparent on white.
                    panelHelpButton.HeightRequest = 32;
                    panelHelpButton.WidthRequest = 32;
                    panelHelpButton.BackgroundColor = HelpIconColor;
                    panelHelpButton.BorderColor = Color.Transparent;
                }
                else
                {
                    // The normal layout restores the size InitPanel gave it (46 by default), the
                    // panel color and a white border.
                    panelHelpButton.HeightRequest = PanelHelpHeight;
                    panelHelpButton.WidthRequest = PanelHelpHeight;
                    panelHelpButton.BackgroundColor = BackgroundColor;
                    panelHelpButton.BorderColor = Color.White;
                }


                // On Android the right margin becomes 16, replacing the 28 set in InitPanel.
                if (Device.OS == TargetPlatform.Android)
                {
                    panelHelpButton.Margin = new Thickness(0, 0, 16, 0);
                }
            }
        }

        /// <summary>
        /// True when the panel's current Content is a Grid, which it is after any InitPanel call;
        /// no bar data is consulted.
        /// </summary>
        bool IsBarPage()
            => (this.Content is Grid);

        #endregion

        #region Setters

        /// <summary>
        /// There is no await inside, so handlers run synchronously before the returned task
        /// completes. The null-conditional call skips raising when nobody has subscribed.
        /// </summary>
        protected async Task OnBackTapped()
        {
            BackTapped?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises HelpTapped the same way OnBackTapped raises BackTapped.
        /// </summary>
        protected async Task OnHelpTapped()
        {
            HelpTapped?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }

    /// <summary>
    /// Root page panel.
    /// </summary>
    public sealed class RootPagePanel : PagePanel
    {
        #region Fields
        /// <summary>
        /// Centred row holding an optional 16-point icon and the header label; it becomes the
        /// action frame's content.
        /// </summary>
        StackLayout headerStack;

        #endregion
        /// <summary>
        /// Init this instance.
        /// </summary>
        public void InitPanel()
        {
            // This InitPanel hides the base one rather than overriding it, so a call through a
            // PagePanel-typed reference runs the base layout. It never calls UpdateContent and
            // ignores the back and help flags.
            this.Padding = 0;
            this.Margin = 0;
            this.HeightRequest = 16;

            // Sets PagePanel's own BackgroundColor property, which this method does not read
            // again.
            this.BackgroundColor = Color.Transparent;

            mainContainer = new Grid()
            {
                ColumnSpacing = 0,
                RowSpacing = 0,
                BackgroundColor = Color.Transparent
            };

            headerStack = new StackLayout() {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(16, 12),
            };

            // This auto-height row is added first, making it row 0. The star row is appended at
            // the end and becomes row 1.
            var headerItemsDefinition = new RowDefinition()
            {
                Height = GridLength.Auto
            };
            mainContainer.RowDefinitions.Add(headerItemsDefinition);

            var headerLabel = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White,
                Text = HeaderText
            };
            // Font size is 12, 14 and 15 points on iOS, Android and other platforms.
            headerLabel.FontSize = Device.OnPlatform(12, 14, 15);

            if (!String.IsNullOrEmpty(HeaderIcon))
            {
                var label = new Image()
                {
                    HeightRequest = 16,
                    WidthRequest = 16,
                    VerticalOptions = LayoutOptions.Center,
                    Source = ImageSource.FromResource(ImageResources.resource_namespace + HeaderIcon)
                };

                headerStack.Children.Add(label);
            }
            // The label always comes after the optional icon.
            headerStack.Children.Add(headerLabel);


            // Unlike the base frame, this one starts visible, transparent and centred, with no
            // corners or padding.
            actionButton = new Frame()
            {
                BackgroundColor = Color.Transparent,
                CornerRadius = 0,
                Padding = 0,                   
                Content = headerStack,
                HasShadow = false,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center

            };

            // The arguments are column then row, so the header goes in column 0, row 1.
            mainContainer.Children.Add(actionButton, 0, 1);

            var mainDefinition = new RowDefinition();
            mainDefinition.Height = new GridLength(1, GridUnitType.Star);

            AbsoluteLayout topBackgroundLayout = new AbsoluteLayout(){
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            // Light yellow band 100 units high whose width request is three times the panel width.
            // For example, a 360-wide panel gives a request of 1080.
            StackLayout gradientLayout = new StackLayout(){
                BackgroundColor = Color.FromHex(ColorString.lightYellow),
                HeightRequest = 100,
                WidthRequest = this.Width * 3d,
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.Fill
            };

            // Band of the same size with no fill. It is added after the yellow one, so it is drawn
            // over it.
            StackLayout rowSpaceLayout = new StackLayout(){
                WidthRequest = this.Width * 3d,
                HeightRequest = 100,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };

            // Before the panel is laid out its Width is -1, so both widths follow its size.
            SizeChanged += (sender, e) => gradientLayout.WidthRequest = rowSpaceLayout.WidthRequest = this.Width * 3d;

            topBackgroundLayout.Children.Add(gradientLayout);
            topBackgroundLayout.Children.Add(rowSpaceLayout);

            // Row 0 of column 0, the auto-height row.
            mainContainer.Children.Add(topBackgroundLayout, 0, 0);

            // Added last, so this star row becomes row 1, the one holding the action frame.
            mainContainer.RowDefinitions.Add(mainDefinition);

            this.Content = mainContainer;
        }

        /// <summary>
        /// Dismisses the header action.
        /// </summary>
        public void DismissHeaderAction()
        {
            // Hides the base method; either version changes only the visibility of actionButton.
            actionButton.IsVisible = false;
        }

        /// <summary>
        /// Shows the header action.
        /// </summary>
        public void ShowHeaderAction()
        {
            actionButton.IsVisible = true;
        }
    }
}
