/*
 * Builds the visual tree of the app's shared page template on every call to LoadDataTemplate. The
 * page rows (header, title strip, page content, tab bar) go into a four-row grid. The quick bar,
 * curtain and side menu are laid over that grid inside an AbsoluteLayout. Every command, text and
 * visibility is bound by path string, so nothing resolves until the root receives the templated
 * page's BindingContext. The static helpers each build one repeated element, and CaptionConverter
 * reduces formatted menu captions to plain text.
 */
using System;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;
using XFCurvedCornersLabelControl;

namespace LORRERA
{
    /// <summary>
    /// Loader of the "LORRERABasePageTemplate" control template (App.Resources.cs), in the shape of
    /// a XamlC template loader. Each call builds a new tree: header, page title, the page content
    /// (a ContentPresenter), tab bar, quick bar, and the side menu with its settings box.
    ///
    /// The root binds its BindingContext to the templated page's BindingContext, which is the page
    /// model (a LORRERAPageModel), and the tree inherits it. All paths are relative to it: the
    /// page model's own members directly, and app-wide state through "AppData.X"
    /// (LORRERAPageModel.AppData). A page whose model lacks a member just leaves that binding
    /// unresolved.
    ///
    /// Every tappable element is a Button with a bound Command or carries a TapGestureRecognizer
    /// with a bound Command. The menu, tab and settings entries put the recognizer on the Label
    /// that holds the entry's Text, and that Label covers the whole entry.
    /// </summary>
    public sealed class BasePageTemplateLoader
    {
        /// <summary>
        /// Read only at index 1, and only if it holds a ResourceDictionary. A null array, one
        /// shorter than two, or another type there falls through to root.
        /// </summary>
        public object[] parentValues;
        /// <summary>
        /// Used only when it is an Application, as the second place to look for resources.
        /// </summary>
        public object root;

        /// <summary>
        /// Reused as the header row height, the quick bar's top offset (60 + 6 = 66), the curtain's
        /// top margin and the menu's top. Changing it here keeps all the overlays aligned just
        /// below the header.
        /// </summary>
        const double HeaderHeight = 60;
        /// <summary>
        /// Shared by the header and the tab bar, while MenuColor serves both the title strip and
        /// the side menu.
        /// </summary>
        static readonly Color HeaderColor = Color.FromHex("#FF3A29");
        static readonly Color MenuColor = Color.FromHex("#CF1E23");
        static readonly Color BadgeColor = Color.FromHex("#1CE9B6");

        /// <summary>
        /// Returns a new AbsoluteLayout each time, so no control is shared between pages that use
        /// the template.
        /// </summary>
        public object LoadDataTemplate()
        {
            // Resources are looked up first in parentValues[1], then in root's Application
            // resources, then in the current Application. If none is found, every style lookup
            // below gives null.
            var resources = (parentValues != null && parentValues.Length > 1 ? parentValues[1] as ResourceDictionary : null)
                ?? (root as Application)?.Resources
                ?? Application.Current?.Resources;
            // Gives null for a missing key or a value that is not a Style. A null Style leaves the
            // control with its default look instead of throwing.
            Style Res(string key) => resources != null && resources.TryGetValue(key, out var value) ? value as Style : null;
            // One instance, used only by the settings box to invert BoxConfigInvisible.
            var not = new DorvoLio.Converters.NegateBooleanConverter();

            // Header: back button, logo, notification bell with the pending count, menu toggle.
            var backButton = new Button
            {
                AutomationId = "ButtonBack",
                Style = Res("noBorderStyle"),
                ImageSource = "button_back",
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            // Both the back command and the back button's visibility come from the page model, not
            // AppData. Column 0 keeps its fixed 60 width when the button is hidden, so the other
            // columns do not shift.
            backButton.SetBinding(Button.CommandProperty, "GoBackCommand");
            backButton.SetBinding(VisualElement.IsVisibleProperty, "HasBackButton");
            Grid.SetColumn(backButton, 0);

            var logo = new Image
            {
                Source = "header_logo.png",
                HeightRequest = 20,
                Margin = new Thickness(0, 8),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true
            };
            // Spanning all four columns centres the logo on the full header width rather than the
            // star column. It is added first and is InputTransparent, so the buttons above it get
            // the taps.
            Grid.SetColumnSpan(logo, 4);

            var bell = new Label
            {
                AutomationId = "ButtonNotifications",
                Style = Res("AwesomeText"),
                Text = "\uF0F3",
                FontSize = 22,
                TextColor = Color.White,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            // The tap sits on the glyph label itself, because the badge above it ignores input.
            Tap(bell, "OpenNotificationListCommand");
            var bellCount = new CurvedCornersLabel
            {
                AutomationId = "NotificationCount",
                FontSize = 10,
                TextColor = Color.Black,
                CurvedCornerRadius = 8,
                CurvedBackgroundColor = BadgeColor,
                WidthRequest = 22,
                HeightRequest = 16,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 8, 2, 0),
                InputTransparent = true
            };
            // The badge text is the raw pending count. Its visibility is derived from the same
            // value through HasItemsConvert.
            bellCount.SetBinding(Label.TextProperty, "AppData.NotificationTotalPending");
            bellCount.SetBinding(VisualElement.IsVisibleProperty, new Binding("AppData.NotificationTotalPending", converter: new DorvoLio.Converters.HasItemsConvert()));
            // Both children share the single cell. The badge's End/Start options pin it to the
            // top-right corner over the bell.
            var bellCell = new Grid { Children = { bell, bellCount } };
            // The bell and the menu button both follow HasMenuButton, so they appear and disappear
            // together.
            bellCell.SetBinding(VisualElement.IsVisibleProperty, "HasMenuButton");
            Grid.SetColumn(bellCell, 2);

            var menuButton = new Button
            {
                AutomationId = "ButtonMenu",
                Style = Res("noBorderStyle"),
                ImageSource = "button_menu",
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            // Unlike the back button, the toggle command comes from AppData, so every page drives
            // the same app-wide menu state.
            menuButton.SetBinding(Button.CommandProperty, "AppData.ToggleMenuCommand");
            menuButton.SetBinding(VisualElement.IsVisibleProperty, "HasMenuButton");
            Grid.SetColumn(menuButton, 3);

            // The columns are back 60, star spacer, bell 48 and menu 60. On a 360-wide screen the
            // star column gets 360 − 168 = 192.
            var header = new Grid
            {
                BackgroundColor = HeaderColor,
                HeightRequest = HeaderHeight,
                RowSpacing = 0,
                ColumnSpacing = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(60) },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = new GridLength(48) },
                    new ColumnDefinition { Width = new GridLength(60) }
                },
                Children = { logo, backButton, bellCell, menuButton }
            };
            // When HasHeader is false, the Auto row collapses to zero. The overlays below still
            // offset themselves by HeaderHeight.
            header.SetBinding(VisualElement.IsVisibleProperty, "HasHeader");
            Grid.SetRow(header, 0);

            // Page title
            var titleLabel = new Label
            {
                AutomationId = "PageTitle",
                TextColor = Color.White,
                FontSize = 24,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                LineBreakMode = LineBreakMode.WordWrap
            };
            titleLabel.SetBinding(Label.TextProperty, "PageTitle");
            var titleContainer = new StackLayout
            {
                BackgroundColor = MenuColor,
                Padding = new Thickness(8),
                Spacing = 0,
                Children = { titleLabel }
            };
            // The strip hides as a whole, and its Auto row then takes no height.
            titleContainer.SetBinding(VisualElement.IsVisibleProperty, "PageTitleVisible");
            Grid.SetRow(titleContainer, 1);

            // Page content
            var presenter = new ContentPresenter();
            // Placed in the only Star row, the page content gets whatever height the three Auto
            // rows leave.
            Grid.SetRow(presenter, 2);

            // Tab bar: Distribute and People only for admins. The items expand from a zero width
            // request, so the visible ones always share the bar equally.
            var tabItems = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Children =
                {
                    TabItem("TabStart", "INÍCIO", "AppData.OpenStartTabCommand", "AppData.Tab1Image", "AppData.Tab1Badge", "AppData.Tab1BadgeVisibility", null, Res),
                    TabItem("TabDistribute", "DISTRIBUIR", "AppData.OpenDistributeTabCommand", "AppData.Tab2Image", "AppData.Tab2Badge", "AppData.Tab2BadgeVisibility", "AppData.IsAdmin", Res,
                        emergencialBadge: true),
                    TabItem("TabPeople", "TÉCNICOS", "AppData.OpenPeopleTabCommand", "AppData.Tab3Image", "AppData.Tab3Badge", "AppData.Tab3BadgeVisibility", "AppData.IsAdmin", Res),
                    TabItem("TabIssues", "CHAMADOS", "AppData.OpenIssuesTabCommand", "AppData.Tab4Image", "AppData.Tab4Badge", "AppData.Tab4BadgeVisibility", null, Res)
                }
            };
            // The top padding of 8 leaves 52 of the 60 height for the tab cells.
            var tabBar = new ContentView
            {
                BackgroundColor = HeaderColor,
                HeightRequest = 60,
                MinimumHeightRequest = 60,
                Padding = new Thickness(0, 8, 0, 0),
                Content = tabItems
            };
            tabBar.SetBinding(VisualElement.IsVisibleProperty, "TabBarVisible");
            Grid.SetRow(tabBar, 3);

            // The row order here must match the Grid.SetRow calls above: header 0, title 1,
            // content 2, tab bar 3.
            var mainGrid = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children = { header, titleContainer, presenter, tabBar }
            };
            // The All flags with bounds (0, 0, 1, 1) stretch the grid over the whole layout.
            AbsoluteLayout.SetLayoutFlags(mainGrid, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(mainGrid, new Rectangle(0, 0, 1, 1));

            // Quick bar: virtual badge and the contact popup (call the central or chat).
            var badgeButton = new Image { AutomationId = "ButtonOpenBadge", Source = "button_my_card", WidthRequest = 48, Aspect = Aspect.AspectFit };
            Tap(badgeButton, "OpenBadgeCommand");
            var callButton = new Image { AutomationId = "ButtonPlaceCall", Source = "button_call", WidthRequest = 48, Aspect = Aspect.AspectFit };
            Tap(callButton, "OpenContactCASPopupCommand");
            var quickBar = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Children = { badgeButton, callButton }
            };
            quickBar.SetBinding(VisualElement.IsVisibleProperty, "QuickBarVisible");
            // With only X proportional, x = 1 puts the bar's right edge at the layout's right
            // edge. The y of 66 is absolute, and the size follows the two images.
            AbsoluteLayout.SetLayoutFlags(quickBar, AbsoluteLayoutFlags.XProportional);
            AbsoluteLayout.SetLayoutBounds(quickBar, new Rectangle(1, HeaderHeight + 6, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            // Curtain behind the open menu
            var curtain = new BoxView { Color = Color.FromHex("#EE000000"), Margin = new Thickness(0, HeaderHeight, 0, 0) };
            // The curtain and the menu share AppData.MenuVisible. The curtain also lies over the
            // quick bar, so the quick bar cannot be tapped while the menu is open.
            curtain.SetBinding(VisualElement.IsVisibleProperty, "AppData.MenuVisible");
            AbsoluteLayout.SetLayoutFlags(curtain, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(curtain, new Rectangle(0, 0, 1, 1));

            // Settings box, opened by CONFIGURAÇÕES and closed with the menu.
            var wifiImage = new Image { WidthRequest = 24, HeightRequest = 24, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
            wifiImage.SetBinding(Image.SourceProperty, "AppData.ImageCheckboxWiFi");
            var wifiLabel = new Label
            {
                AutomationId = "CheckboxWiFi",
                Text = "Enviar fotos somente via Wi-Fi",
                TextColor = Color.Black,
                FontSize = 14,
                Padding = new Thickness(32, 4, 0, 4),
                VerticalTextAlignment = TextAlignment.Center
            };
            Tap(wifiLabel, "AppData.ToggleCheckboxWiFiCommand");
            var wifiRow = new Grid { Children = { wifiImage, wifiLabel } };

            var permissionLabel = new Label { AutomationId = "PermissionText", TextColor = Color.Black, FontSize = 13 };
            // The five texts are joined with no separator between them, in the order listed.
            permissionLabel.SetBinding(Label.TextProperty, new MultiBinding
            {
                StringFormat = "{0}{1}{2}{3}{4}",
                Bindings =
                {
                    new Binding("AppData.PermissionText1"),
                    new Binding("AppData.PermissionText2"),
                    new Binding("AppData.PermissionText3"),
                    new Binding("AppData.PermissionText4"),
                    new Binding("AppData.PermissionText5")
                }
            });
            // The button is built with a null Text, which the binding on the next line then
            // supplies.
            var permissionButton = BoxButton("ButtonPermission", null, "AppData.PermissionButtonCommand");
            permissionButton.SetBinding(Button.TextProperty, "AppData.PermissionButtonText");
            permissionButton.SetBinding(VisualElement.IsVisibleProperty, "AppData.ShowPermissionButton");

            var syncLogLabel = new Label { AutomationId = "SyncLog", TextColor = Color.Black, FontSize = 11 };
            syncLogLabel.SetBinding(Label.TextProperty, "AppData.SyncLog");
            var syncLog = new StackLayout
            {
                Spacing = 4,
                Children = { syncLogLabel, BoxButton("ButtonClearSyncLog", "LIMPAR LOG", "AppData.ClearSyncLogCommand") }
            };
            syncLog.SetBinding(VisualElement.IsVisibleProperty, "AppData.ShowSyncLog");

            // Blocking new visits while the provider is away (the absence CONFIGURAÇÕES loads first),
            // saved on the server as soon as it changes; the provider's, so the admin's.
            var bloquearChamados = new Custom_Elements.BloquearChamados { AutoSave = true };
            // Shown only for admins, the same flag that hides the Distribute and People tabs.
            bloquearChamados.SetBinding(VisualElement.IsVisibleProperty, "AppData.IsAdmin");

            // The children are stacked top to bottom in this order.
            var configBox = new StackLayout
            {
                BackgroundColor = Color.White,
                Margin = new Thickness(12, 0),
                Padding = new Thickness(8),
                Spacing = 8,
                Children =
                {
                    wifiRow,
                    bloquearChamados,
                    BoxButton("ButtonForceSync", "SINCRONIZAR AGORA", "AppData.ForceSyncCommand"),
                    syncLog,
                    permissionLabel,
                    permissionButton,
                    BoxButton("ButtonRemoveUser", "SOLICITAR REMOÇÃO DO USUÁRIO", "RemoveUserPopupCommand")
                }
            };
            // The box is visible while BoxConfigInvisible is false, through the negating
            // converter.
            configBox.SetBinding(VisualElement.IsVisibleProperty, new Binding("AppData.BoxConfigInvisible", converter: not));

            // Side menu
            var menu = new StackLayout
            {
                BackgroundColor = MenuColor,
                Spacing = 12,
                Padding = new Thickness(0, 16, 0, 12),
                Children =
                {
                    MenuItem("MenuEditarDados", "EDITAR DADOS", "AppData.TextEditarDados", "EditarDadosCommand", Color.Black, Color.White),
                    MenuItem("MenuAlterarSenha", "ALTERAR SENHA", "AppData.TextAlterarSenha", "AlterarSenhaCommand", Color.Black, Color.White),
                    MenuItem("MenuConfiguracoes", "CONFIGURAÇÕES", "AppData.TextConfiguracoes", "ConfiguracoesCommand", Color.Black, Color.White),
                    configBox,
                    MenuItem("MenuChat", "CHAT", "AppData.TextChat", "ChatCommand", Color.Black, Color.White),
                    new BoxView { HeightRequest = 1, Color = Color.Black, Margin = new Thickness(0, 8) },
                    MenuItem("MenuSair", "SAIR", "AppData.TextSair", "SairCommand", Color.White, Color.Red)
                }
            };
            menu.SetBinding(VisualElement.IsVisibleProperty, "AppData.MenuVisible");
            // With X and width proportional, x = 0 and width = 1 make the menu full width. The y
            // of 60 is absolute, and the height follows the menu's content.
            AbsoluteLayout.SetLayoutFlags(menu, AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.WidthProportional);
            AbsoluteLayout.SetLayoutBounds(menu, new Rectangle(0, HeaderHeight, 1, AbsoluteLayout.AutoSize));

            // A templated page does not pass its BindingContext down into its template, so the
            // root takes it from the templated parent and the whole tree inherits it from there.
            var rootLayout = new AbsoluteLayout { Children = { mainGrid, quickBar, curtain, menu } };
            rootLayout.SetBinding(BindableObject.BindingContextProperty, new Binding(nameof(BindableObject.BindingContext), source: RelativeBindingSource.TemplatedParent));
            return rootLayout;
        }

        /// <summary>
        /// Only Command is bound. CommandParameter stays unset, so the bound command is invoked
        /// with a null parameter.
        /// </summary>
        static void Tap(View view, string commandPath)
        {
            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
            view.GestureRecognizers.Add(tap);
        }

        /// <summary>
        /// A menu entry. Its Text follows the AppData caption (so CONFIGURAÇÕES shows its loading
        /// state), without the icon glyph, and falls back to the fixed caption.
        /// </summary>
        static Label MenuItem(string automationId, string caption, string textPath, string commandPath, Color background, Color textColor)
        {
            // The Text set here is the initial value, and the binding below replaces it.
            var item = new CurvedCornersLabel
            {
                AutomationId = automationId,
                Text = caption,
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = textColor,
                CurvedBackgroundColor = background,
                CurvedCornerRadius = 4,
                HeightRequest = 32,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(12, 0)
            };
            // FallbackValue covers a path that does not resolve on the page model. TargetNullValue
            // covers a null value, including the converter's null. Either way the fixed caption is
            // shown.
            item.SetBinding(Label.TextProperty, new Binding(textPath, converter: new CaptionConverter()) { FallbackValue = caption, TargetNullValue = caption });
            Tap(item, commandPath);
            return item;
        }

        /// <summary>
        /// A null text leaves the caption to a later binding, as the permission button does.
        /// </summary>
        static Button BoxButton(string automationId, string text, string commandPath)
        {
            var button = new Button
            {
                AutomationId = automationId,
                Text = text,
                BackgroundColor = Color.Black,
                TextColor = Color.White,
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                CornerRadius = 4,
                HeightRequest = 36
            };
            button.SetBinding(Button.CommandProperty, commandPath);
            return button;
        }

        /// <summary>
        /// A tab: icon, optional count badge(s), and a caption Label that covers the whole cell and
        /// carries the tap.
        /// </summary>
        static View TabItem(string automationId, string caption, string commandPath, string imagePath, string badgePath, string badgeVisiblePath,
            string visiblePath, Func<string, Style> res, bool emergencialBadge = false)
        {
            // The bottom margin of 12 keeps the icon clear of the caption, which aligns to the
            // cell's bottom.
            var icon = new Image { Style = res("TabBarStyle"), Margin = new Thickness(8, 0, 8, 12), InputTransparent = true };
            icon.SetBinding(Image.SourceProperty, imagePath);

            var label = new Label
            {
                AutomationId = automationId,
                Text = caption,
                FontSize = 9,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.End,
                Padding = new Thickness(0, 0, 0, 2)
            };
            // The caption label is the only child that accepts input, because the icon and badges
            // are InputTransparent. A tap anywhere in the cell therefore reaches this command.
            Tap(label, commandPath);

            // A zero width request with FillAndExpand makes the visible cells split the bar
            // evenly. With all four visible on 360, each gets 90; with only the two non-admin
            // tabs, each gets 180.
            var cell = new Grid
            {
                WidthRequest = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 0,
                ColumnSpacing = 0,
                Children = { icon, label, Badge(res, badgePath, badgeVisiblePath, BadgeColor, Color.Black) }
            };
            // Only the Distribute tab adds the second badge, in the same cell. Its position comes
            // from the shared TabBarBadge style, the same as the first badge.
            if (emergencialBadge)
                cell.Children.Add(Badge(res, "AppData.EmergencialBadge", "AppData.EmergencialBadgeVisibility", Color.White, Color.Red));
            // A null visiblePath leaves the tab always visible, as for Start and Issues.
            if (visiblePath != null)
                cell.SetBinding(VisualElement.IsVisibleProperty, visiblePath);
            return cell;
        }

        static Label Badge(Func<string, Style> res, string textPath, string visiblePath, Color background, Color textColor)
        {
            var badge = new CurvedCornersLabel
            {
                Style = res("TabBarBadge"),
                CurvedCornerRadius = 8,
                CurvedBackgroundColor = background,
                TextColor = textColor,
                InputTransparent = true
            };
            badge.SetBinding(Label.TextProperty, textPath);
            // Text and visibility come from separate paths, so a badge can be hidden while its
            // text still holds a value.
            badge.SetBinding(VisualElement.IsVisibleProperty, visiblePath);
            return badge;
        }

        /// <summary>
        /// Plain text of an AppData.LabelWithImage caption: the spans joined, icon glyphs (private
        /// use characters) dropped.
        /// </summary>
        sealed class CaptionConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Any value that is not a FormattedString, including a plain string or null,
                // yields null, and the item then shows its fixed caption.
                if (!(value is FormattedString formatted))
                    return null;
                var text = new string(string.Concat(formatted.Spans.Select(s => s.Text)).Where(c => c < '\uE000' || c > '\uF8FF').ToArray()).Trim();
                // An empty result becomes null, so a caption made only of glyphs falls back to the
                // fixed caption instead of a blank label.
                return text.Length == 0 ? null : text;
            }

            /// <summary>
            /// Label.Text bindings only flow from source to target, so this is never reached by
            /// these items.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }
    }
}
