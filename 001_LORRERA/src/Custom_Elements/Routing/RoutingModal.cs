using DorvoLio.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace LORRERA.Custom_Elements.Routing
{
	public partial class RoutingModal : Rg.Plugins.Popup.Pages.PopupPage
	{
		private RoutingModal @this; private ScrollView Step1; private Entry AddressEntry; private StackLayout Step2; private CheckBox SameDestination; private Xamarin.Forms.Maps.Map Map;

		[System.CodeDom.Compiler.GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
		private void InitializeComponent()
		{
			var notNullBoolConverter = new NotNullBoolConverter();
			var notEmptyBoolConverter = new NotEmptyBoolConverter();
			var resources = new ResourceDictionary();
			var linkColor = Color.FromRgb(0, 0, 238);

			var step1 = new ScrollView();
			var addressEntry = new Entry();
			var step2 = new StackLayout();
			var sameDestination = new CheckBox();
			var map = new Xamarin.Forms.Maps.Map();

			INameScope nameScope = NameScope.GetNameScope(this) ?? new NameScope();
			NameScope.SetNameScope(this, nameScope);

			void Register(string name, Element element)
			{
				nameScope.RegisterName(name, element);
				if (element.StyleId == null)
					element.StyleId = name;
			}

			Register("this", this);
			Register("Step1", step1);
			Register("AddressEntry", addressEntry);
			Register("Step2", step2);
			Register("SameDestination", sameDestination);
			Register("Map", map);

			this.@this = this;
			Step1 = step1;
			AddressEntry = addressEntry;
			Step2 = step2;
			SameDestination = sameDestination;
			Map = map;

			Resources = resources;
			resources.Add("NotNullBoolConverter", notNullBoolConverter);
			resources.Add("NotEmptyBoolConverter", notEmptyBoolConverter);

			var mainLayout = new AbsoluteLayout
			{
				BackgroundColor = Color.White,
				Margin = new Thickness(20)
			};

			// Step 1: choose the starting point
			step1.IsVisible = true;
			AbsoluteLayout.SetLayoutFlags(step1, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(step1, new Rectangle(0, 0, 1, 1));

			var step1Content = new StackLayout { Padding = new Thickness(10) };
			step1Content.Children.Add(new Label
			{
				Text = "Roteirização",
				FontSize = 18,
				FontAttributes = FontAttributes.Bold,
				HorizontalOptions = LayoutOptions.Center,
				TextColor = Color.Black
			});
			step1Content.Children.Add(new Label
			{
				Text = "Escolha o ponto de partida para roteirizar os chamados:",
				FontSize = 14,
				TextColor = Color.Black
			});

			var addressSection = new StackLayout { Margin = new Thickness(0, 10) };
			addressSection.Children.Add(new Label
			{
				Text = "Partindo de:",
				FontSize = 14,
				TextColor = Color.Black
			});

			var addressRow = new FlexLayout { Direction = FlexDirection.Row };
			addressEntry.BackgroundColor = Color.LightGray;
			addressEntry.Placeholder = "Endereço";
			addressEntry.PlaceholderColor = Color.FromRgb(68, 68, 68);
			addressEntry.TextColor = Color.Black;
			addressEntry.FontSize = 14;
			addressEntry.HorizontalOptions = LayoutOptions.StartAndExpand;
			FlexLayout.SetGrow(addressEntry, 1f);
			addressEntry.Margin = new Thickness(0, 0, 10, 0);
			addressRow.Children.Add(addressEntry);

			var searchButton = new Button
			{
				Style = (Style)Application.Current.Resources["DefaultButton"]
			};
			searchButton.SetBinding(Button.CommandProperty, new Binding("SearchAddressCommand", source: this));
			searchButton.Text = "Buscar";
			searchButton.WidthRequest = 100;
			searchButton.TextTransform = TextTransform.Uppercase;
			addressRow.Children.Add(searchButton);
			addressSection.Children.Add(addressRow);
			step1Content.Children.Add(addressSection);

			var step1ErrorLabel = new Label();
			step1ErrorLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ErrorMessage", converter: notNullBoolConverter, source: this));
			step1ErrorLabel.SetBinding(Label.TextProperty, new Binding("ErrorMessage", source: this));
			step1ErrorLabel.FontSize = 14;
			step1ErrorLabel.TextColor = Color.Red;
			step1ErrorLabel.FontAttributes = FontAttributes.Bold;
			step1Content.Children.Add(step1ErrorLabel);

			// Current position
			var currentPositionRow = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Margin = new Thickness(0, 10)
			};
			var currentPositionTap = new TapGestureRecognizer();
			currentPositionTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("UseCurrentPositionCommand", source: this));
			currentPositionRow.GestureRecognizers.Add(currentPositionTap);
			currentPositionRow.Children.Add(new Label
			{
				Style = (Style)Application.Current.Resources["AwesomeText"],
				FontSize = 20,
				TextColor = Color.Black,
				Text = "\uF124",
				VerticalOptions = LayoutOptions.Center
			});
			currentPositionRow.Children.Add(new Label
			{
				FontSize = 14,
				Text = "Seu local",
				TextColor = linkColor,
				TextDecorations = TextDecorations.Underline,
				HorizontalOptions = LayoutOptions.StartAndExpand
			});
			step1Content.Children.Add(currentPositionRow);

			// Office address
			var providerSection = new StackLayout { Margin = new Thickness(0, 10) };
			providerSection.SetBinding(VisualElement.IsVisibleProperty, new Binding("GeneralInfoRoute.providerAddress", converter: notNullBoolConverter, source: this));
			var providerTap = new TapGestureRecognizer();
			providerTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("GoToStep2Command", source: this));
			providerTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("GeneralInfoRoute.providerAddress.location", source: this));
			providerSection.GestureRecognizers.Add(providerTap);
			providerSection.Children.Add(new Label
			{
				Text = "Escritório/Base",
				FontSize = 14,
				TextColor = Color.Black
			});
			var providerAddressLabel = new Label { FontSize = 14 };
			providerAddressLabel.SetBinding(Label.TextProperty, new Binding("GeneralInfoRoute.providerAddress.full_address", source: this));
			providerAddressLabel.TextColor = linkColor;
			providerAddressLabel.TextDecorations = TextDecorations.Underline;
			providerAddressLabel.HorizontalOptions = LayoutOptions.StartAndExpand;
			providerSection.Children.Add(providerAddressLabel);
			step1Content.Children.Add(providerSection);

			// Home address
			var technicianSection = new StackLayout { Margin = new Thickness(0, 10) };
			technicianSection.SetBinding(VisualElement.IsVisibleProperty, new Binding("GeneralInfoRoute.technicianAddress", converter: notNullBoolConverter, source: this));
			var technicianTap = new TapGestureRecognizer();
			technicianTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("GoToStep2Command", source: this));
			technicianTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("GeneralInfoRoute.technicianAddress.location", source: this));
			technicianSection.GestureRecognizers.Add(technicianTap);
			technicianSection.Children.Add(new Label
			{
				Text = "Endereço residencial",
				FontSize = 14,
				TextColor = Color.Black
			});
			var technicianAddressLabel = new Label { FontSize = 14 };
			technicianAddressLabel.SetBinding(Label.TextProperty, new Binding("GeneralInfoRoute.technicianAddress.full_address", source: this));
			technicianAddressLabel.TextColor = linkColor;
			technicianAddressLabel.TextDecorations = TextDecorations.Underline;
			technicianAddressLabel.HorizontalOptions = LayoutOptions.StartAndExpand;
			technicianSection.Children.Add(technicianAddressLabel);
			step1Content.Children.Add(technicianSection);

			// Recent places
			var lastLocationsSection = new StackLayout { Margin = new Thickness(0, 10) };
			lastLocationsSection.SetBinding(VisualElement.IsVisibleProperty, new Binding("GeneralInfoRoute.lastLocations", converter: notEmptyBoolConverter, source: this));
			lastLocationsSection.Children.Add(new Label
			{
				Text = "Últimos locais",
				FontSize = 14,
				TextColor = Color.Black
			});
			var lastLocationsList = new StackLayout { Spacing = 10 };
			lastLocationsList.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("GeneralInfoRoute.lastLocations", source: this));
			BindableLayout.SetItemTemplate(lastLocationsList, CreateAddressItemTemplate());
			lastLocationsSection.Children.Add(lastLocationsList);
			step1Content.Children.Add(lastLocationsSection);

			step1.Content = step1Content;
			mainLayout.Children.Add(step1);

			// Step 2: confirm and route
			step2.IsVisible = false;
			AbsoluteLayout.SetLayoutFlags(step2, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(step2, new Rectangle(0, 0, 1, 1));

			var backButton = new ContentView();
			AbsoluteLayout.SetLayoutBounds(backButton, new Rectangle(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
			AbsoluteLayout.SetLayoutFlags(backButton, AbsoluteLayoutFlags.PositionProportional);
			var backTap = new TapGestureRecognizer();
			backTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("GoToStep1Command", source: this));
			backButton.GestureRecognizers.Add(backTap);
			backButton.Content = new Label
			{
				Margin = new Thickness(10, 10, 0, 0),
				Text = "\uF060",
				Style = (Style)Application.Current.Resources["AwesomeText"],
				TextColor = Color.Black,
				FontSize = 30
			};
			step2.Children.Add(backButton);

			var routeContent = new StackLayout { VerticalOptions = LayoutOptions.FillAndExpand };
			var startSection = new StackLayout { Margin = new Thickness(10, 0) };
			startSection.Children.Add(new Label
			{
				Text = "Partindo de:",
				FontSize = 14,
				TextColor = Color.Black,
				Margin = new Thickness(0, 10, 0, 0)
			});
			var currentLocationLabel = new Label();
			currentLocationLabel.SetBinding(Label.TextProperty, new Binding("CurrentLocationLabel", source: this));
			currentLocationLabel.FontSize = 16;
			currentLocationLabel.TextColor = Color.Black;
			startSection.Children.Add(currentLocationLabel);

			var sameDestinationGrid = new Grid { Margin = new Thickness(0) };
			sameDestinationGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(25) });
			sameDestinationGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
			Grid.SetRow(sameDestination, 0);
			Grid.SetColumn(sameDestination, 0);
			sameDestination.Margin = new Thickness(-5, 0, 0, 0);
			sameDestination.Color = Color.Black;
			sameDestinationGrid.Children.Add(sameDestination);

			var sameDestinationLabel = new Label();
			Grid.SetRow(sameDestinationLabel, 0);
			Grid.SetColumn(sameDestinationLabel, 0);
			sameDestinationLabel.FontSize = 14;
			sameDestinationLabel.TextColor = Color.Black;
			sameDestinationLabel.VerticalOptions = LayoutOptions.Center;
			sameDestinationLabel.Margin = new Thickness(30, 0, 0, 0);
			sameDestinationLabel.Text = "usar local também como ponto final da rota";
			var sameDestinationTap = new TapGestureRecognizer();
			sameDestinationTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ToggleSameDestinationCommand", source: this));
			sameDestinationLabel.GestureRecognizers.Add(sameDestinationTap);
			sameDestinationGrid.Children.Add(sameDestinationLabel);
			startSection.Children.Add(sameDestinationGrid);

			var step2ErrorLabel = new Label();
			step2ErrorLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ErrorMessage", converter: notNullBoolConverter, source: this));
			step2ErrorLabel.SetBinding(Label.TextProperty, new Binding("ErrorMessage", source: this));
			step2ErrorLabel.FontSize = 14;
			step2ErrorLabel.TextColor = Color.Red;
			step2ErrorLabel.FontAttributes = FontAttributes.Bold;
			startSection.Children.Add(step2ErrorLabel);
			routeContent.Children.Add(startSection);

			map.BackgroundColor = Color.Gray;
			map.VerticalOptions = LayoutOptions.FillAndExpand;
			routeContent.Children.Add(map);

			var routeButtonContainer = new StackLayout { Margin = new Thickness(10, 10) };
			var routeButton = new Button
			{
				Style = (Style)Application.Current.Resources["DefaultButton"],
				Text = "Roteirizar"
			};
			routeButton.SetBinding(Button.CommandProperty, new Binding("RouteCommand", source: this));
			routeButton.TextTransform = TextTransform.Uppercase;
			routeButton.HorizontalOptions = LayoutOptions.Center;
			routeButtonContainer.Children.Add(routeButton);
			routeContent.Children.Add(routeButtonContainer);
			step2.Children.Add(routeContent);
			mainLayout.Children.Add(step2);

			// Busy overlay
			var loadingLayout = new AbsoluteLayout();
			AbsoluteLayout.SetLayoutBounds(loadingLayout, new Rectangle(0, 0, 1, 1));
			loadingLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsBusy", source: this));
			AbsoluteLayout.SetLayoutFlags(loadingLayout, AbsoluteLayoutFlags.All);

			var loadingBackground = new BoxView { Color = Color.Black, Opacity = 0.3 };
			AbsoluteLayout.SetLayoutFlags(loadingBackground, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(loadingBackground, new Rectangle(0, 0, 1, 1));
			loadingLayout.Children.Add(loadingBackground);

			var loadingIndicator = new ActivityIndicator
			{
				Color = Color.Red,
				IsRunning = true,
				Scale = 1.5
			};
			AbsoluteLayout.SetLayoutBounds(loadingIndicator, new Rectangle(0.5, 0.5, 0.1, 0.1));
			AbsoluteLayout.SetLayoutFlags(loadingIndicator, AbsoluteLayoutFlags.All);
			loadingLayout.Children.Add(loadingIndicator);
			mainLayout.Children.Add(loadingLayout);

			// Close button
			var closeButton = new ContentView();
			AbsoluteLayout.SetLayoutBounds(closeButton, new Rectangle(1, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
			AbsoluteLayout.SetLayoutFlags(closeButton, AbsoluteLayoutFlags.PositionProportional);
			var closeTap = new TapGestureRecognizer();
			closeTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("CloseCommand", source: this));
			closeButton.GestureRecognizers.Add(closeTap);
			closeButton.Content = new Label
			{
				Margin = new Thickness(0, 10, 10, 0),
				Text = "\uF057",
				TextColor = Color.Black,
				Style = (Style)Application.Current.Resources["AwesomeText"],
				FontSize = 30
			};
			mainLayout.Children.Add(closeButton);

			Content = mainLayout;
		}

		/// <summary>
		/// Builds the item template for the address list; the factory runs once per item, so each
		/// label gets its own tap recognizer and bindings.
		/// </summary>
		private DataTemplate CreateAddressItemTemplate()
		{
			return new DataTemplate(() =>
			{
				var addressLabel = new Label
				{
					FontSize = 14,
					TextColor = Color.FromHex("#0000EE"),
					TextDecorations = TextDecorations.Underline,
					HorizontalOptions = LayoutOptions.StartAndExpand
				};
				// Resolved against the item's binding context, so each item needs a full_address
				// member.
				addressLabel.SetBinding(Label.TextProperty, "full_address");

				var tapGesture = new TapGestureRecognizer();
				// The source is set to this page because the label's own binding context is the
				// address item; without it the command would be looked up on the item.
				tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("GoToStep2Command", source: this));
				// Left without an explicit source so the parameter is the tapped item's location
				// rather than the page's.
				tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, "location");
				// The recognizer is attached to the label itself, so only taps on the underlined
				// text run the command.
				addressLabel.GestureRecognizers.Add(tapGesture);

				return addressLabel;
			});
		}
	}
}
