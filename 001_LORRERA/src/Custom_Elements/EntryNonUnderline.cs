/*
 * An Entry that forwards each text change to a bindable command, so a view model can react to
 * typing without handling the event. The constructor subscribes OnTextChanged to the Entry's own
 * TextChanged event. IsPasswordFlag is held as a bindable bool that defaults to false.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace LORRERA.Custom_Elements
{
    public class EntryNonUnderline : Entry
    {
        public EntryNonUnderline() : base()
        {
            this.TextChanged += OnTextChanged;
        }

        public static readonly BindableProperty IsPasswordFlagProperty = BindableProperty.Create(
        "IsPasswordFlag",
        typeof(bool),
        typeof(EntryNonUnderline),
        false,
        defaultBindingMode: BindingMode.TwoWay
        );

        public bool IsPasswordFlag
        {
            get => (bool)GetValue(IsPasswordFlagProperty);
            set => SetValue(IsPasswordFlagProperty, value);
        }

        public static readonly BindableProperty TextChangedCommandProperty = BindableProperty.Create(
        "TextChangedCommand",
        typeof(ICommand),
        typeof(EntryNonUnderline),
        null,
        defaultBindingMode: BindingMode.TwoWay
        );

        public ICommand TextChangedCommand
        {
            get => (ICommand)GetValue(TextChangedCommandProperty);
            set => SetValue(TextChangedCommandProperty, value);
        }

        void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // The null-conditional skips execution when no command is bound, and CanExecute is not
            // checked. The new text is not passed to the command.
            TextChangedCommand?.Execute(null);
        }
    }
}
