/*
 * A label-based button view that exposes bindable text, styles, a command and a command parameter.
 * When the bound command raises CanExecuteChanged, the view and its label are enabled or disabled
 * by asking that command whether it can run with the current parameter. The property-change
 * handler then gives the label the enabled or disabled style to match the label's enabled state.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LORRERAButton : ContentView
    {
        /// <summary>
        /// Style applied to the label while the label is enabled; the change callback is empty, so
        /// a new value only shows up through the property-change handler below.
        /// </summary>
        public static readonly BindableProperty ButtonEnabledStyleProperty = BindableProperty.Create(nameof(ButtonEnabledStyle), typeof(Style), typeof(LORRERAButton), default(Style), BindingMode.OneWay, propertyChanged: (obj, oldValue, newValue) => { });
        public Style ButtonEnabledStyle
        {
            get => (Style)GetValue(ButtonEnabledStyleProperty);
            set => SetValue(ButtonEnabledStyleProperty, value);
        }

        public static readonly BindableProperty ButtonDisabledStyleProperty = BindableProperty.Create(nameof(ButtonDisabledStyle), typeof(Style), typeof(LORRERAButton), default(Style), BindingMode.OneWay, propertyChanged: (obj, oldValue, newValue) => { });
        public Style ButtonDisabledStyle
        {
            get => (Style)GetValue(ButtonDisabledStyleProperty);
            set => SetValue(ButtonDisabledStyleProperty, value);
        }

        /// <summary>
        /// On each command swap, the handler is removed from the old command and added to the new
        /// one, so only the current command drives the enabled state; without the removal, a
        /// replaced command could still toggle this button.
        /// </summary>
        public static readonly BindableProperty OnTapCommandProperty = BindableProperty.Create(nameof(OnTapCommand), typeof(ICommand), typeof(LORRERAButton), default(ICommand), BindingMode.OneWay, propertyChanged: (obj, oldValue, newValue) =>
        {
            var button = (LORRERAButton)obj;
            if (oldValue is ICommand oldCommand)
                oldCommand.CanExecuteChanged -= button.HandleEventHandler;
            if (newValue is ICommand newCommand)
                newCommand.CanExecuteChanged += button.HandleEventHandler;
        });
        public ICommand OnTapCommand
        {
            get
            {
                return (ICommand)GetValue(OnTapCommandProperty);
            }
            set
            {
                SetValue(OnTapCommandProperty, value);
            }
        }

        /// <summary>
        /// Runs on the command's CanExecuteChanged event and enables the whole view and the label
        /// with the same CanExecute result, evaluated with OnTapParameters as the argument.
        /// </summary>
        private void HandleEventHandler(object sender, EventArgs e)
        {
            var icommand = sender as ICommand;
            IsEnabled = icommand.CanExecute(OnTapParameters);
            ButtonLabel.IsEnabled = icommand.CanExecute(OnTapParameters);
        }

        /// <summary>
        /// Argument passed to CanExecute; changing it does not recheck the command until the
        /// command raises CanExecuteChanged again.
        /// </summary>
        public static readonly BindableProperty OnTapParametersProperty = BindableProperty.Create(nameof(OnTapParameters), typeof(object), typeof(LORRERAButton), default(object), BindingMode.OneWay, propertyChanged: (obj, oldValue, newValue) => { });
        public object OnTapParameters
        {
            get => GetValue(OnTapParametersProperty);
            set => SetValue(OnTapParametersProperty, value);
        }

        /// <summary>
        /// Stored only; nothing shown here reads it.
        /// </summary>
        public static readonly BindableProperty CommandCanBeExecutedProperty = BindableProperty.Create(nameof(CommandCanBeExecuted), typeof(bool), typeof(LORRERAButton), default(bool), BindingMode.OneWay, propertyChanged: (obj, oldValue, newValue) => { });
        public bool CommandCanBeExecuted
        {
            get => (bool)GetValue(CommandCanBeExecutedProperty);
            set => SetValue(CommandCanBeExecutedProperty, value);
        }

        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(LORRERAButton), default(string), BindingMode.OneWay, propertyChanged: (obj, oldValue, newValue) => { });
        public static readonly BindableProperty FormattedTextProperty = BindableProperty.Create(nameof(FormattedText), typeof(FormattedString), typeof(LORRERAButton), default(FormattedString), BindingMode.OneWay, propertyChanged: (obj, oldValue, newValue) => { });

        public FormattedString FormattedText
        {
            get => (FormattedString)GetValue(FormattedTextProperty);
            set => SetValue(FormattedTextProperty, value);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public LORRERAButton()
        {
            InitializeComponent();
            // Makes this control the label's binding context, so bindings on the label resolve
            // against this control's properties such as Text and FormattedText.
            ButtonLabel.BindingContext = this;
        }

        /// <summary>
        /// Handles a property-change notification and re-picks the label style when IsEnabled or
        /// either style property changes.
        /// </summary>
        private void ExtendedButton_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsEnabled" || e.PropertyName == "ButtonEnabledStyle" || e.PropertyName == "ButtonDisabledStyle")
            {
                // Chooses by the label's own IsEnabled rather than the view's; for example, a
                // command whose CanExecute returns false disables the label, which then gets
                // ButtonDisabledStyle.
                if (ButtonLabel.IsEnabled)
                {
                    ButtonLabel.Style = ButtonEnabledStyle;
                }
                else
                {
                    ButtonLabel.Style = ButtonDisabledStyle;
                }
            }
        }
    }
}
