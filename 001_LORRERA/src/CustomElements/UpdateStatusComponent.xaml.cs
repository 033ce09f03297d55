/*
 * Builds, in code, a panel of status-update buttons for a visit, and exposes bindable properties
 * that a page fills with the current status, the location flag, a pending checklist and the
 * commands to run. The constructor turns StatusValue and InLocal into StatusState, and each button
 * group shows or hides as StatusState changes. A local IsWaiting flag switches the start group
 * between its normal choices and its cannot-start choices. Every button sends a fixed string
 * parameter, or the checklist value, to a command read from this component's own properties.
 */
using ReactiveUI;
using System;
using System.Globalization;
using System.Reactive;
using System.Windows.Input;
using DorvoLio.Converters;
using LORRERA.API;
using LORRERA.Converters;
using Xamarin.CommunityToolkit.Effects;
using Xamarin.Forms;

namespace LORRERA.CustomElements
{
    public partial class UpdateStatusComponent : ContentView
    {
        /// <summary>
        /// Raw status supplied by the page; the buttons never read it directly, only through the
        /// StatusState derived from it.
        /// </summary>
        public StatusMobile StatusValue
        {
            get { return (StatusMobile)GetValue(StatusValueProperty); }
            set { SetValue(StatusValueProperty, value); }
        }
        /// <summary>
        /// Written by the constructor's subscription whenever StatusValue or InLocal changes, so a
        /// value set here from outside lasts only until the next change of either.
        /// </summary>
        public StatusMobile StatusState
        {
            get { return (StatusMobile)GetValue(StatusStateProperty); }
            set { SetValue(StatusStateProperty, value); }
        }
        public bool InLocal
        {
            get { return (bool)GetValue(InLocalProperty); }
            set { SetValue(InLocalProperty, value); }
        }
        public bool IsWaiting
        {
            get { return (bool)GetValue(IsWaitingProperty); }
            set { SetValue(IsWaitingProperty, value); }
        }
        public ICommand SetStatus
        {
            get { return (ICommand)GetValue(SetStatusProperty); }
            set { SetValue(SetStatusProperty, value); }
        }
        public ICommand SetIsWaiting
        {
            get { return (ICommand)GetValue(SetIsWaitingProperty); }
            set { SetValue(SetIsWaitingProperty, value); }
        }
        public ICommand CallBaseCommand
        {
            get { return (ICommand)GetValue(CallBaseCommandProperty); }
            set { SetValue(CallBaseCommandProperty, value); }
        }
        public ICommand OpenChatCommand
        {
            get { return (ICommand)GetValue(OpenChatCommandProperty); }
            set { SetValue(OpenChatCommandProperty, value); }
        }
        public UpdateStatusWaitingStateEnum ClientArrived
        {
            get { return (UpdateStatusWaitingStateEnum)GetValue(ClientArrivedProperty); }
            set { SetValue(ClientArrivedProperty, value); }
        }
        public string NotFoundChecklist
        {
            get { return (string)GetValue(NotFoundChecklistProperty); }
            set { SetValue(NotFoundChecklistProperty, value); }
        }


        public UpdateStatusComponent()
        {
            InitializeComponent();
            // The "NÃO POSSO COMEÇAR" button sends "1" and VOLTAR sends "0"; any other string,
            // null included, also leaves IsWaiting false.
            SetIsWaiting = ReactiveCommand.Create<string, Unit>(toggle =>
            {
                IsWaiting = toggle == "1";
                return Unit.Default;
            });

            // Example: DISTRIBUIDO with InLocal true becomes A_CAMINHO, while DISTRIBUIDO with
            // InLocal false, or any other status, is copied unchanged.
            this.WhenAnyValue(x => x.StatusValue, x => x.InLocal)
                .Subscribe(x =>
                {
                    if (x.Item1 == StatusMobile.DISTRIBUIDO && x.Item2)
                    {
                        StatusState = StatusMobile.A_CAMINHO;
                        // Returning here stops the assignment below from overwriting the mapped
                        // status.
                        return;
                    }
                    StatusState = x.Item1;
                });
        }

        /// <summary>
        /// Builds the status buttons in code (there is no UpdateStatusComponent.xaml); each group's
        /// visibility is bound to StatusState through StatusStateMachine, with the group key as the
        /// converter parameter. Every binding names this component as its source, so the
        /// BindingContext stays the page model that UpdateStatusPage.xaml binds the properties to.
        /// </summary>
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
            arrivedButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("ClientArrived", converter: waitingState, converterParameter: "arrived", source: this));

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
        /// The command is bound by path, so a command the page assigns later still reaches the
        /// button. A null parameter sets nothing, which lets the checklist button bind its own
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
            // A relative basis of 0.49 gives each card just under half the row, so the call and
            // chat cards fit side by side.
            FlexLayout.SetBasis(card, new FlexBasis(0.49f, true));
            SetTouchEffect(card);
            card.SetBinding(TouchEffect.CommandProperty, new Binding(commandPath, source: this));

            // The icon label pushes to the end and the text label to the start, which keeps icon
            // and text together near the card's middle.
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

        /// <summary>
        /// All tappable elements share this press feedback so they react the same way.
        /// </summary>
        private static void SetTouchEffect(BindableObject view)
        {
            view.SetValue(TouchEffect.PressedOpacityProperty, 0.5);
            view.SetValue(TouchEffect.PressedScaleProperty, 1.15);
            view.SetValue(TouchEffect.AnimationDurationProperty, 300);
        }

        private static Style GetStyle(string key)
        {
            // Reads the application-level resources, so each style key used here must be
            // registered there before this view is built.
            return (Style)Application.Current.Resources[key];
        }

        /// <summary>
        /// True when ClientArrived is the state the parameter names: "arrived" for ARRIVED,
        /// "not-appeared" for NOT_APPEARED.
        /// </summary>
        private class UpdateStatusWaitingState : IValueConverter
        {
            /// <summary>
            /// False for any other parameter or for a value that is not the enum, so an unknown
            /// parameter simply hides the button.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
                value is UpdateStatusWaitingStateEnum state
                && ("arrived".Equals(parameter) && state == UpdateStatusWaitingStateEnum.ARRIVED
                    || "not-appeared".Equals(parameter) && state == UpdateStatusWaitingStateEnum.NOT_APPEARED);

            /// <summary>
            /// Only used for IsVisible bindings that read ClientArrived, so conversion back is
            /// never needed.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }
    }
}
