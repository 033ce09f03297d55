/*
 * Builds the app's resource dictionary in code: platform font names, implicit Label, Picker and
 * Entry styles, keyed styles and converters, and a base page template whose content a loader
 * creates on demand. CreateCommonStatesSetter gives several styles a shared Normal/Disabled text
 * color pair.
 */
namespace LORRERA
{
    using System;
    using System.Collections.Generic;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
	using DorvoLio.Converters;
	using LORRERA.Effects;
	using DeviceInfoPlugin;
	using LORRERA.Custom_Elements;
	using LORRERA.Converters;
	using XFCurvedCornersLabelControl;
	using Xamarin.CommunityToolkit.Effects;
	using DorvoLio.Effects;

	public partial class App : global::Xamarin.Forms.Application
	{
		private void InitializeComponent()
		{
			var resources = new ResourceDictionary();
			Resources = resources;

			var fontAwesomeGlyph = new OnPlatform<string>();
			fontAwesomeGlyph.Platforms.Add(new On { Platform = new List<string> { "Android" }, Value = "FontAwesome.otf#FontAwesome" });
			fontAwesomeGlyph.Platforms.Add(new On { Platform = new List<string> { "iOS" }, Value = "FontAwesome" });
			resources.Add("FontAwesomeGlyph", fontAwesomeGlyph);

			var labelStyle = new Style(typeof(Label));
			labelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.Black });
			resources.Add(labelStyle);

			var pickerStyle = new Style(typeof(Picker));
			pickerStyle.Setters.Add(new Setter { Property = Picker.TextColorProperty, Value = Color.Black });
			pickerStyle.Setters.Add(CreateCommonStatesSetter(Picker.TextColorProperty, Color.Black, Color.Gray));
			resources.Add(pickerStyle);

			var entryStyle = new Style(typeof(Entry));
			entryStyle.Setters.Add(new Setter { Property = Entry.TextColorProperty, Value = Color.Black });
			entryStyle.Setters.Add(new Setter { Property = Entry.PlaceholderColorProperty, Value = Color.DimGray });
			entryStyle.Setters.Add(CreateCommonStatesSetter(Entry.TextColorProperty, Color.Black, Color.Gray));
			resources.Add(entryStyle);

			resources.Add("IsValidCPF", new CPFValidatorConverter());
			resources.Add("Not", new NegateBooleanConverter());
			resources.Add("BadgeColor", new BadgeColorConverter());
			resources.Add("BadgeText", new BadgeTextConverter());
			resources.Add("DarkOrangeRed", Color.FromHex("#FF3A29"));

			var noBorderStyle = new Style(typeof(Button));
			noBorderStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent });
			noBorderStyle.Setters.Add(new Setter { Property = DorvoLio.Effects.Effects.RemoveBordersProperty, Value = true });
			resources.Add("noBorderStyle", noBorderStyle);

			var formLabel = new Style(typeof(Label));
			formLabel.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 15d });
			formLabel.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
			formLabel.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.Black });
			resources.Add("FormLabel", formLabel);

			var formLabelDefault = new Style(typeof(Label));
			formLabelDefault.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 13d });
			formLabelDefault.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.Black });
			resources.Add("FormLabelDefault", formLabelDefault);

			var formLabelSubtitle = new Style(typeof(Label));
			formLabelSubtitle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 13d });
			formLabelSubtitle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.FromHex("#7A7A7A") });
			resources.Add("FormLabelSubtitle", formLabelSubtitle);

			var frameLikeButton = new Style(typeof(Frame));
			frameLikeButton.Setters.Add(new Setter { Property = Frame.HasShadowProperty, Value = false });
			frameLikeButton.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent });
			frameLikeButton.Setters.Add(new Setter { Property = Frame.CornerRadiusProperty, Value = 4f });
			frameLikeButton.Setters.Add(new Setter { Property = Frame.BorderColorProperty, Value = Color.Black });
			frameLikeButton.Setters.Add(new Setter { Property = Layout.PaddingProperty, Value = new Thickness(0d) });
			resources.Add("FrameLikeButton", frameLikeButton);

			var enabledButtonStyle = new Style(typeof(ExtendedLabel));
			enabledButtonStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Black });
			enabledButtonStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.White });
			enabledButtonStyle.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 120d });
			enabledButtonStyle.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
			enabledButtonStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 15d });
			enabledButtonStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 30d });
			enabledButtonStyle.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
			enabledButtonStyle.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
			resources.Add("EnabledButtonStyle", enabledButtonStyle);

			var disabledButtonStyle = new Style(typeof(ExtendedLabel));
			disabledButtonStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Red });
			disabledButtonStyle.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 120d });
			disabledButtonStyle.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
			disabledButtonStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.FromHex("#888888") });
			disabledButtonStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 15d });
			disabledButtonStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 30d });
			disabledButtonStyle.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
			disabledButtonStyle.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
			resources.Add("DisabledButtonStyle", disabledButtonStyle);

			var defaultButton = new Style(typeof(Button));
			defaultButton.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Black });
			defaultButton.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.White });
			defaultButton.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 14d });
			defaultButton.Setters.Add(new Setter { Property = Button.BorderRadiusProperty, Value = 0 });
			defaultButton.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 120d });
			// DefaultButton and SecondaryButton leave the CommonStates group to the pages that use
			// them: a page's own group under the same name would clash with the style's.
			resources.Add("DefaultButton", defaultButton);

			var primaryButton = new Style(typeof(Button));
			primaryButton.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Black });
			primaryButton.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.White });
			primaryButton.Setters.Add(new Setter { Property = Button.BorderRadiusProperty, Value = 4 });
			primaryButton.Setters.Add(new Setter { Property = Button.PaddingProperty, Value = new Thickness(0d) });
			primaryButton.Setters.Add(new Setter { Property = Button.BorderColorProperty, Value = Color.Black });
			primaryButton.Setters.Add(new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold });
			primaryButton.Setters.Add(new Setter { Property = Button.BorderWidthProperty, Value = 2d });
			primaryButton.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 14d });
			primaryButton.Setters.Add(CreateCommonStatesSetter(Button.TextColorProperty, Color.White, Color.Gray));
			resources.Add("PrimaryButton", primaryButton);

			var secondaryButton = new Style(typeof(Button));
			secondaryButton.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent });
			secondaryButton.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.Black });
			secondaryButton.Setters.Add(new Setter { Property = Button.BorderRadiusProperty, Value = 4 });
			secondaryButton.Setters.Add(new Setter { Property = Button.BorderWidthProperty, Value = 2d });
			secondaryButton.Setters.Add(new Setter { Property = Button.PaddingProperty, Value = new Thickness(0d) });
			secondaryButton.Setters.Add(new Setter { Property = Button.BorderColorProperty, Value = Color.Black });
			secondaryButton.Setters.Add(new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold });
			secondaryButton.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 14d });
			resources.Add("SecondaryButton", secondaryButton);

			var disabledButton = new Style(typeof(Button));
			disabledButton.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Black });
			disabledButton.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.Gray });
			disabledButton.Setters.Add(new Setter { Property = Button.BorderRadiusProperty, Value = 0 });
			disabledButton.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 120d });
			disabledButton.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 32d });
			disabledButton.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 16d });
			resources.Add("DisabledButton", disabledButton);

			var defaultExtendedButton = new Style(typeof(ExtendedButton));
			defaultExtendedButton.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Black });
			defaultExtendedButton.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.White });
			defaultExtendedButton.Setters.Add(new Setter { Property = Button.BorderRadiusProperty, Value = 0 });
			defaultExtendedButton.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 120d });
			defaultExtendedButton.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 32d });
			defaultExtendedButton.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 16d });
			resources.Add("DefaultExtendedButton", defaultExtendedButton);

			var disabledExtendedButton = new Style(typeof(ExtendedButton));
			disabledExtendedButton.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Black });
			disabledExtendedButton.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.FromHex("#AAAAAA") });
			disabledExtendedButton.Setters.Add(new Setter { Property = Button.BorderRadiusProperty, Value = 0 });
			disabledExtendedButton.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 120d });
			disabledExtendedButton.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 32d });
			disabledExtendedButton.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 16d });
			resources.Add("DisabledExtendedButton", disabledExtendedButton);

			var errorIconFont = new OnPlatform<string> { iOS = "FontAwesome", Android = "FontAwesome.otf#FontAwesome" };
			var formValidationErrorIcon = new Style(typeof(Label));
			formValidationErrorIcon.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.End });
			formValidationErrorIcon.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.Red });
			formValidationErrorIcon.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 20d });
			formValidationErrorIcon.Setters.Add(new Setter { Property = Label.TextProperty, Value = "\uF06A" });
			formValidationErrorIcon.Setters.Add(new Setter { Property = Label.FontFamilyProperty, Value = errorIconFont });
			resources.Add("FormValidationErrorIcon", formValidationErrorIcon);

			var awesomeTextFont = new OnPlatform<string> { iOS = "FontAwesome", Android = "FontAwesome.otf#FontAwesome" };
			var awesomeText = new Style(typeof(Label));
			awesomeText.Setters.Add(new Setter { Property = Label.FontFamilyProperty, Value = awesomeTextFont });
			resources.Add("AwesomeText", awesomeText);

			var tabBarStyle = new Style(typeof(Image));
			tabBarStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(8d) });
			tabBarStyle.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center });
			tabBarStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
			tabBarStyle.Setters.Add(new Setter { Property = Image.AspectProperty, Value = Aspect.AspectFit });
			resources.Add("TabBarStyle", tabBarStyle);

			var tabBarBadge = new Style(typeof(Label));
			tabBarBadge.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(25d, 2d, 0d, 40d) });
			tabBarBadge.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 22d });
			tabBarBadge.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center });
			tabBarBadge.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
			tabBarBadge.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
			tabBarBadge.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 10d });
			resources.Add("TabBarBadge", tabBarBadge);

			var basePageTemplate = new ControlTemplate();
			var basePageTemplateLoader = new BasePageTemplateLoader();
			basePageTemplateLoader.parentValues = new object[] { basePageTemplate, resources, this };
			basePageTemplateLoader.root = this;
			((Xamarin.Forms.Internals.IDataTemplate)basePageTemplate).LoadTemplate = new Func<object>(basePageTemplateLoader.LoadDataTemplate);
			resources.Add("LORRERABasePageTemplate", basePageTemplate);
		}

		/// <summary>
		/// Returns a style setter holding one CommonStates group, so a control's text color
		/// switches when it is disabled; for example, PrimaryButton text goes from White to Gray.
		/// </summary>
		private static Setter CreateCommonStatesSetter(BindableProperty textColorProperty, Color normalColor, Color disabledColor)
		{
			var normal = new VisualState { Name = "Normal" };
			normal.Setters.Add(new Setter { Property = textColorProperty, Value = normalColor });

			var disabled = new VisualState { Name = "Disabled" };
			disabled.Setters.Add(new Setter { Property = textColorProperty, Value = disabledColor });

			var commonStates = new VisualStateGroup { Name = "CommonStates" };
			commonStates.States.Add(normal);
			commonStates.States.Add(disabled);

			var groups = new VisualStateGroupList();
			groups.Add(commonStates);

			return new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = groups };
		}
	}
}
