/*
 * Builds the "update your status" panel in code and shows the button group that fits the current
 * job state. Each group's visibility is bound to this view: most through the StatusStateMachine
 * converter, given a parameter that names the group, and the start group's inner options through
 * IsWaiting and its negation. Each button sends its string parameter to the SetStatus or
 * SetIsWaiting command through TouchEffect. The help cards bind to their own commands, and the
 * chat card starts hidden.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using DorvoLio.Converters;
using LORRERA.Converters;
using Xamarin.CommunityToolkit.Effects;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.CustomElements {

	/// <summary>
	/// The task has been accepted
	/// will appear to the professional the options:
	/// - Start service
	/// - End service
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class UpdateStatusComponent : Xamarin.Forms.ContentView, INotifyPropertyChanged
	{
		public UpdateStatusComponent()
		{
			InitializeComponent();
			// Bindings made without an explicit source, such as the arrived button's visibility,
			// resolve against this view.
			BindingContext = this;
		}

		public event PropertyChangedEventHandler PropertyChanged;
		public ICommand SetStatus
		{
			get { return (ICommand)GetValue(SetStatusProperty); }
			set { SetValue(SetStatusProperty, value); }
		}

		private void InitializeComponent()
		{
			var statusStateMachine = new StatusStateMachine();
			var waitingState = new UpdateStatusWaitingState();
			var negateBoolean = new NegateBooleanConverter();
			var notNullBool = new NotNullBoolConverter();

			Resources = new ResourceDictionary
			{
				{ "StatusStateMachine", statusStateMachine },
				{ "UpdateStatusWaitingState", waitingState },
				{ "NegateBooleanConverter", negateBoolean },
				{ "NotNullBoolConverter", notNullBool }
			};

			Func<string, Binding> statusBinding = parameter =>
				new Binding("StatusState", converter: statusStateMachine, converterParameter: parameter, source: this);

			var title = new Label
			{
				HorizontalOptions = LayoutOptions.Center,
				FontSize = 18,
				TextColor = Color.Black,
				FontAttributes = FontAttributes.Bold,
				Text = "Atualize seu status"
			};

			// Checklist still pending
			var checklistButton = CreateButton("PREENCHER CHECKLIST", "SetStatus", null);
			checklistButton.SetBinding(TouchEffect.CommandParameterProperty, new Binding("NotFoundChecklist", source: this));
			var checklistLayout = new StackLayout { Children = { checklistButton } };
			checklistLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("NotFoundChecklist", converter: notNullBool, source: this));

			// On the way
			var onTheWayLayout = new StackLayout
			{
				Children = { CreateButton("A CAMINHO", "SetStatus", "a-caminho") }
			};
			onTheWayLayout.SetBinding(VisualElement.IsVisibleProperty, statusBinding("a-caminho"));

			// Start service
			var startOptions = new StackLayout
			{
				Children =
				{
					CreateButton("INICIAR SERVIÇO", "SetStatus", "servico-iniciado"),
					CreateButton("NÃO POSSO COMEÇAR", "SetIsWaiting", "1")
				}
			};
			startOptions.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsWaiting", converter: negateBoolean, source: this));

			var backButton = new Button
			{
				Text = "VOLTAR",
				Margin = new Thickness(0, 10),
				Style = GetStyle("DefaultExtendedButton"),
				HeightRequest = 50,
				BackgroundColor = Color.White,
				WidthRequest = 130,
				HorizontalOptions = LayoutOptions.Center,
				TextColor = Color.OrangeRed
			};
			SetTouchEffect(backButton);
			backButton.SetBinding(TouchEffect.CommandProperty, new Binding("SetIsWaiting", source: this));
			backButton.SetValue(TouchEffect.CommandParameterProperty, "0");

			var cannotStartOptions = new StackLayout
			{
				Children =
				{
					CreateButton("TEMPO DE ESPERA", "SetStatus", "em-espera-no-cliente"),
					CreateButton("VISITA PERDIDA", "SetStatus", "visita-perdida"),
					backButton
				}
			};
			cannotStartOptions.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsWaiting", source: this));

			var startLayout = new StackLayout { Children = { startOptions, cannotStartOptions } };
			startLayout.SetBinding(VisualElement.IsVisibleProperty, statusBinding("iniciar"));

			// Waiting for the client
			var arrivedButton = CreateButton("INICIAR SERVIÇO", "SetStatus", "servico-iniciado");
			arrivedButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("ClientArrived", converter: waitingState, converterParameter: "arrived"));

			var notAppearedButton = CreateButton("VISITA PERDIDA", "SetStatus", "visita-perdida");
			notAppearedButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("ClientArrived", converter: waitingState, converterParameter: "not-appeared", source: this));

			var waitingLayout = new StackLayout { Children = { arrivedButton, notAppearedButton } };
			waitingLayout.SetBinding(VisualElement.IsVisibleProperty, statusBinding("espera"));

			// End service
			var finishLayout = new StackLayout
			{
				Children =
				{
					CreateButton("FINALIZAR SERVIÇO", "SetStatus", "servico-finalizado"),
					CreateButton("PRODUTO COM DEFEITO", "SetStatus", "visita-perdida-produto")
				}
			};
			finishLayout.SetBinding(VisualElement.IsVisibleProperty, statusBinding("finalizar"));

			var statusLayout = new StackLayout
			{
				Margin = new Thickness(0, 20),
				Children = { checklistLayout, onTheWayLayout, startLayout, waitingLayout, finishLayout }
			};

			var helpLabel = new Label
			{
				FontSize = 14,
				TextColor = Color.Black,
				Text = "Precisa de ajuda?",
				HorizontalOptions = LayoutOptions.Center
			};

			var callCard = CreateHelpCard("\uF095", "Ligar para a Central", "CallBaseCommand", new Thickness(5, 10));
			var chatCard = CreateHelpCard("\uF086", "Chat", "OpenChatCommand", new Thickness(10));
			chatCard.IsVisible = false;

			var helpOptions = new FlexLayout
			{
				Direction = FlexDirection.Row,
				JustifyContent = FlexJustify.Center,
				AlignItems = FlexAlignItems.Center,
				Children = { callCard, chatCard }
			};

			Content = new StackLayout
			{
				Margin = new Thickness(20, 15),
				Children = { title, statusLayout, helpLabel, helpOptions }
			};
		}

		/// <summary>
		/// A null parameter leaves CommandParameter unset, so the checklist button can bind its own
		/// parameter afterwards.
		/// </summary>
		private Button CreateButton(string text, string commandPath, string commandParameter)
		{
			var button = new Button
			{
				Style = GetStyle("DefaultButton"),
				Text = text,
				FontAttributes = FontAttributes.Bold
			};
			SetTouchEffect(button);
			button.SetBinding(TouchEffect.CommandProperty, new Binding(commandPath, source: this));
			if (commandParameter != null)
				button.SetValue(TouchEffect.CommandParameterProperty, commandParameter);
			return button;
		}

		private StackLayout CreateHelpCard(string icon, string text, string commandPath, Thickness padding)
		{
			var card = new StackLayout
			{
				BackgroundColor = Color.White,
				Padding = padding,
				Spacing = 5,
				Orientation = StackOrientation.Horizontal
			};
			// A relative basis of 0.49 gives each card just under half the row.
			FlexLayout.SetBasis(card, new FlexBasis(0.49f, true));
			SetTouchEffect(card);
			card.SetBinding(TouchEffect.CommandProperty, new Binding(commandPath, source: this));

			card.Children.Add(new Label
			{
				TextColor = Color.OrangeRed,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				Style = GetStyle("AwesomeText"),
				Text = icon,
				FontSize = 20
			});
			card.Children.Add(new Label
			{
				TextColor = Color.OrangeRed,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				Text = text,
				FontSize = 14
			});
			return card;
		}

		private static void SetTouchEffect(BindableObject view)
		{
			// Pressed feedback: half opacity, 1.15 scale, 300 ms animation.
			view.SetValue(TouchEffect.PressedOpacityProperty, 0.5);
			view.SetValue(TouchEffect.PressedScaleProperty, 1.15);
			view.SetValue(TouchEffect.AnimationDurationProperty, 300);
		}

		private static Style GetStyle(string key)
		{
			// The key must exist in the application resources, or the dictionary lookup throws.
			return (Style)Application.Current.Resources[key];
		}
	}
}
