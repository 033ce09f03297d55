// Stand-in for Xamarin.CommunityToolkit (not served here): TouchEffect's attached properties. The
// press animation values are only stored. The command really runs: a Button runs it when clicked,
// any other View gets a TapGestureRecognizer carrying the command and its parameter.
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Effects
{
    public static class TouchEffect
    {
        public static readonly BindableProperty AnimationDurationProperty =
            BindableProperty.CreateAttached("AnimationDuration", typeof(int), typeof(TouchEffect), 0);
        public static readonly BindableProperty PressedOpacityProperty =
            BindableProperty.CreateAttached("PressedOpacity", typeof(double), typeof(TouchEffect), 1.0);
        public static readonly BindableProperty PressedScaleProperty =
            BindableProperty.CreateAttached("PressedScale", typeof(double), typeof(TouchEffect), 1.0);
        public static readonly BindableProperty CommandProperty =
            BindableProperty.CreateAttached("Command", typeof(ICommand), typeof(TouchEffect), null, propertyChanged: Update);
        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.CreateAttached("CommandParameter", typeof(object), typeof(TouchEffect), null, propertyChanged: Update);

        public static int GetAnimationDuration(BindableObject b) => (int)b.GetValue(AnimationDurationProperty);
        public static void SetAnimationDuration(BindableObject b, int value) => b.SetValue(AnimationDurationProperty, value);
        public static double GetPressedOpacity(BindableObject b) => (double)b.GetValue(PressedOpacityProperty);
        public static void SetPressedOpacity(BindableObject b, double value) => b.SetValue(PressedOpacityProperty, value);
        public static double GetPressedScale(BindableObject b) => (double)b.GetValue(PressedScaleProperty);
        public static void SetPressedScale(BindableObject b, double value) => b.SetValue(PressedScaleProperty, value);
        public static ICommand GetCommand(BindableObject b) => (ICommand)b.GetValue(CommandProperty);
        public static void SetCommand(BindableObject b, ICommand value) => b.SetValue(CommandProperty, value);
        public static object GetCommandParameter(BindableObject b) => b.GetValue(CommandParameterProperty);
        public static void SetCommandParameter(BindableObject b, object value) => b.SetValue(CommandParameterProperty, value);

        static readonly ConditionalWeakTable<View, TapGestureRecognizer> Taps = new ConditionalWeakTable<View, TapGestureRecognizer>();
        static readonly ConditionalWeakTable<Button, object> ClickHooked = new ConditionalWeakTable<Button, object>();

        static void Update(BindableObject bindable, object oldValue, object newValue)
        {
            var command = GetCommand(bindable);
            if (bindable is Button button)
            {
                if (command != null && !ClickHooked.TryGetValue(button, out _))
                {
                    ClickHooked.Add(button, null);
                    // The real effect runs the command from its own touch handling; here a Button
                    // needs a Clicked event, hooked once per button and reading the command and
                    // parameter at click time, so later changes apply.
                    button.Clicked += (s, e) =>
                    {
                        var c = GetCommand(button);
                        var p = GetCommandParameter(button);
                        if (c != null && c.CanExecute(p)) c.Execute(p);
                    };
                }
                return;
            }
            if (!(bindable is View view)) return;
            if (Taps.TryGetValue(view, out var tap))
            {
                if (command == null)
                {
                    view.GestureRecognizers.Remove(tap);
                    Taps.Remove(view);
                    return;
                }
            }
            else
            {
                if (command == null) return;
                tap = new TapGestureRecognizer();
                Taps.Add(view, tap);
                // Unlike the real effect, this puts a recognizer in the view's GestureRecognizers,
                // where app code that reads or clears that list will find it.
                view.GestureRecognizers.Add(tap);
            }
            tap.CommandParameter = GetCommandParameter(view);
            tap.Command = command;
        }
    }
}
