/*
 * Shows a clock label and a set of visibility flags for a Xamarin.Forms view, driven by events
 * from an IStopWatch service resolved from the Xamvvm container. The parent supplies three
 * commands and the IsMinimalistUI flag through bindable properties; IsMinimalistUI is mirrored
 * into the opposite pair MinUI/MaxUI. The constructor subscribes to the service's four events and
 * then calls ReinvokeChanged, and each event handler rewrites Clock and the flags. The handlers
 * stay attached to the service until Dispose removes them.
 */
namespace LORRERA.Custom_Elements.StopWatchControl
{
    using System;
    using System.Windows.Input;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using Xamvvm;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StopWatchControl : ContentView, IDisposable
    {
        /// <summary>
        /// Resolved once in the constructor; its events hold references to this control's handlers
        /// until Dispose runs.
        /// </summary>
        private readonly IStopWatch _stopWatchService;

        /// <summary>
        /// Defaults to true with two-way binding; the change callback keeps MinUI and MaxUI
        /// opposite to each other.
        /// </summary>
        public static readonly BindableProperty IsMinimalistUIProperty =
            BindableProperty.Create(nameof(IsMinimalistUI), typeof(bool), typeof(StopWatchControl), true, BindingMode.TwoWay, null, IsMinimalistUIPropertyChanged);

        /// <summary>
        /// Setting the property to false, for example, gives MinUI false and MaxUI true.
        /// </summary>
        private static void IsMinimalistUIPropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var control = (StopWatchControl)bindable;

            control.MinUI = (bool)newvalue;
            control.MaxUI = !(bool)newvalue;
        }

        public bool IsMinimalistUI
        {
            get { return (bool)GetValue(IsMinimalistUIProperty); }
            set { SetValue(IsMinimalistUIProperty, value); }
        }

        public static readonly BindableProperty SeeCallCommandProperty =
        BindableProperty.Create(nameof(SeeCallCommand), typeof(ICommand), typeof(StopWatchControl), null, BindingMode.TwoWay, null, SeeCallCommandChanged);

        public ICommand SeeCallCommand
        {
            get { return (ICommand)GetValue(SeeCallCommandProperty); }
            set { SetValue(SeeCallCommandProperty, value); }
        }

        /// <summary>
        /// Writes the new value back to the same property, which already holds that value, so no
        /// further change is raised and the callback does not loop.
        /// </summary>
        private static void SeeCallCommandChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var ctrlView = (StopWatchControl)bindable;
            ctrlView.SeeCallCommand = (ICommand)newValue;
        }

        public static readonly BindableProperty ClientArrivedCommandProperty =
            BindableProperty.Create(nameof(ClientArrivedCommand), typeof(ICommand), typeof(StopWatchControl), null, BindingMode.TwoWay, null, ClientArrivedCommandChanged);

        public ICommand ClientArrivedCommand
        {
            get { return (ICommand)GetValue(ClientArrivedCommandProperty); }
            set { SetValue(ClientArrivedCommandProperty, value); }
        }

        private static void ClientArrivedCommandChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var ctrlView = (StopWatchControl)bindable;
            ctrlView.ClientArrivedCommand = (ICommand)newValue;
        }

        public static readonly BindableProperty ClientNotAppearedCommandProperty =
            BindableProperty.Create(nameof(ClientNotAppearedCommand), typeof(ICommand), typeof(StopWatchControl), null, BindingMode.TwoWay, null, ClientNotAppearedCommandChanged);

        public ICommand ClientNotAppearedCommand
        {
            get { return (ICommand)GetValue(ClientNotAppearedCommandProperty); }
            set { SetValue(ClientNotAppearedCommandProperty, value); }
        }

        private static void ClientNotAppearedCommandChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var ctrlView = (StopWatchControl)bindable;
            ctrlView.ClientNotAppearedCommand = (ICommand)newValue;
        }

        /// <summary>
        /// Raises a change notification on every set, with no equality check, so each counter event
        /// refreshes the label.
        /// </summary>
        private string _clock;
        public string Clock
        {
            get => _clock;
            set
            {
                _clock = value;
                OnPropertyChanged(nameof(Clock));
            }
        }

        private bool _minUI;
        public bool MinUI
        {
            get => _minUI;
            set
            {
                _minUI = value;
                OnPropertyChanged("MinUI");
            }
        }

        private bool _maxUI;
        public bool MaxUI
        {
            get => _maxUI;
            set
            {
                _maxUI = value;
                OnPropertyChanged("MaxUI");
            }
        }

        /// <summary>
        /// Shown while the counter has not reached its ended-time event; the ended-time handler
        /// hides it and shows IsClientArrived2Visible in its place.
        /// </summary>
        private bool _isClientArrived1Visible;
        public bool IsClientArrived1Visible
        {
            get => _isClientArrived1Visible;
            set
            {
                _isClientArrived1Visible = value;
                OnPropertyChanged("IsClientArrived1Visible");
            }
        }

        private bool _isClientArrived2Visible;
        public bool IsClientArrived2Visible
        {
            get => _isClientArrived2Visible;
            set
            {
                _isClientArrived2Visible = value;
                OnPropertyChanged("IsClientArrived2Visible");
            }
        }

        private bool _isClientNotAppearedVisible;
        public bool IsClientNotAppearedVisible
        {
            get => _isClientNotAppearedVisible;
            set
            {
                _isClientNotAppearedVisible = value;
                OnPropertyChanged("IsClientNotAppearedVisible");
            }
        }

        private bool _isStopWatchVisible;
        public bool IsStopWatchVisible
        {
            get => _isStopWatchVisible;
            set
            {
                _isStopWatchVisible = value;
                OnPropertyChanged("IsStopWatchVisible");
            }
        }

        public StopWatchControl()
        {
            InitializeComponent();

            // Initial text shown until the service raises its first event.
            Clock = "00:00";

            _stopWatchService = XamvvmIoC.Resolve<IStopWatch>();
            _stopWatchService.CounterStarted += StopWatchServiceOnCounterStarted;
            _stopWatchService.CounterChanged += StopWatchServiceOnCounterChanged;
            _stopWatchService.CounterEndedTime += StopWatchServiceOnCounterEndedTime;
            _stopWatchService.CounterStopped += StopWatchServiceOnCounterStopped;

            // Set explicitly because the property's default value of true never fires the change
            // callback, so MinUI and MaxUI would otherwise stay false.
            MinUI = IsMinimalistUI;
            MaxUI = !IsMinimalistUI;

            IsClientArrived1Visible = true;
            IsClientNotAppearedVisible = false;
            IsClientArrived2Visible = false;
            // Reflects whether the shared service is already running when this view is created.
            IsStopWatchVisible = _stopWatchService.IsRunning();

            // Runs after the four subscriptions, so any event it raises reaches this control's
            // handlers.
            _stopWatchService.ReinvokeChanged();
        }

        /// <summary>
        /// Detaches the same four handlers attached in the constructor; without this call the
        /// service keeps this view reachable and keeps updating it.
        /// </summary>
        public void Dispose()
        {
            _stopWatchService.CounterStarted -= StopWatchServiceOnCounterStarted;
            _stopWatchService.CounterChanged -= StopWatchServiceOnCounterChanged;
            _stopWatchService.CounterEndedTime -= StopWatchServiceOnCounterEndedTime;
            _stopWatchService.CounterStopped -= StopWatchServiceOnCounterStopped;
        }

        /// <summary>
        /// A new start resets the three button flags to the same state the constructor sets,
        /// undoing any earlier ended-time state.
        /// </summary>
        private void StopWatchServiceOnCounterStarted(object sender, StopWatchEventArgs e)
        {
            IsStopWatchVisible = true;

            IsClientArrived1Visible = true;
            IsClientNotAppearedVisible = false;
            IsClientArrived2Visible = false;
        }

        /// <summary>
        /// Hides the stopwatch but keeps the label from the event as the last shown value; the
        /// button flags are left as they were.
        /// </summary>
        private void StopWatchServiceOnCounterStopped(object sender, StopWatchEventArgs e)
        {
            IsStopWatchVisible = false;
            Clock = e.CounterLabel;
        }

        /// <summary>
        /// Shows the not-appeared option and swaps the first arrived flag for the second, then
        /// shows the label carried by the event.
        /// </summary>
        private void StopWatchServiceOnCounterEndedTime(object sender, StopWatchEventArgs e)
        {
            IsClientNotAppearedVisible = true;
            IsClientArrived1Visible = false;
            IsClientArrived2Visible = true;

            Clock = e.CounterLabel;
        }

        /// <summary>
        /// Copies the label from each change event.
        /// </summary>
        private void StopWatchServiceOnCounterChanged(object sender, StopWatchEventArgs e)
        {
            Clock = e.CounterLabel;
        }
    }
}
