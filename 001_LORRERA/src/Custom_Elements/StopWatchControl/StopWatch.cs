/*
 * Counts elapsed seconds in the background and reports them as mm:ss labels through events, up to
 * a limit of 900 seconds. Start resets the count to zero, while Resume rebuilds it from a start
 * timestamp in DateTime ticks. Both cancel any earlier loop before launching a new one. Each
 * second the loop adds one through HandleChangedEndedEvent and raises CounterChanged, until the
 * limit is reached and CounterEndedTime fires. Stop cancels the current loop and raises
 * CounterStopped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LORRERA.Custom_Elements.StopWatchControl
{
    public class StopWatch : IStopWatch, IStopWatchEvents, IDisposable
    {
        /// <summary>
        /// Delay in milliseconds between counts.
        /// </summary>
        private const int INTERVAL_LIMIT = 1000;
        /// <summary>
        /// Limit in seconds: 900 seconds is fifteen minutes, matching the fixed "15:00" label sent
        /// when time ends.
        /// </summary>
        private const double INTERVAL = 900;

        private double _tick;
        /// <summary>
        /// Replaced on every Start or Resume, so cancelling it ends only the loop that captured its
        /// token.
        /// </summary>
        private CancellationTokenSource _token;
        private string _counterLabel;

        private bool _isRunning;

        public event EventHandler<StopWatchEventArgs> CounterStarted;
        public event EventHandler<StopWatchEventArgs> CounterChanged;
        public event EventHandler<StopWatchEventArgs> CounterEndedTime;
        public event EventHandler<StopWatchEventArgs> CounterStopped;

        public StopWatch()
        {
            SubscribeEvents();
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            _isRunning = true;

            _token?.Cancel();
            _token = new CancellationTokenSource();
            _tick = 0;

            Ticking();

            CounterStarted?.Invoke(this, new StopWatchEventArgs { CounterLabel = _counterLabel, Ticks = DateTime.Now.Ticks });
        }

        /// <summary>
        /// Example: ticks from 125.6 seconds ago give TotalSeconds 125.6, which is formatted as
        /// "126" and parsed back, so counting continues from 126. The returned task completes only
        /// when the loop ends, whereas Start does not wait for it.
        /// </summary>
        public async Task Resume(long ticks)
        {
            _isRunning = true;

            _token?.Cancel();
            _token = new CancellationTokenSource();

            var diff = DateTime.Now.Ticks - ticks;
                
            var ts = new TimeSpan(diff);
            _tick = Convert.ToDouble(string.Format("{0:N0}", ts.TotalSeconds));

            CounterStarted?.Invoke(this, new StopWatchEventArgs { CounterLabel = _counterLabel, Ticks = DateTime.Now.Ticks });

            // Reports the restored time at once without adding a second.
            ReinvokeChanged();

            await Ticking();
        }

        /// <summary>
        /// Ticks this instance.
        /// </summary>
        private async Task Ticking()
        {
            // Captured locally so that a later Start or Resume that swaps _token cannot keep this
            // loop alive.
            var token = _token.Token;
            await Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    // The delay ignores the token, so a cancelled loop still finishes its current
                    // wait, and the check below keeps it from counting afterwards.
                    await Task.Delay(INTERVAL_LIMIT);
                   
                    // Avoid to run event when it was cancelled
                    if (!token.IsCancellationRequested)
                    {
                        if (HandleChangedEndedEvent(true))
                            break;
                    }
                }

            }, token);
        }

        /// <summary>
        /// Example: at 899 a tick makes 900, which is reported as a change with the label "15:00".
        /// The next tick finds 900 not below the limit, raises CounterEndedTime and returns true to
        /// end the loop, and _isRunning stays true.
        /// </summary>
        private bool HandleChangedEndedEvent(bool add = false)
        {
            if (_tick < INTERVAL)
            {
                if(add)
                    _tick += 1;

                _counterLabel = TimeSpan.FromSeconds(_tick).ToString(@"mm\:ss");

                CounterChanged?.Invoke(this,
                    new StopWatchEventArgs() { CounterLabel = _counterLabel, Ticks = DateTime.Now.Ticks });
            }
            else
            {
                CounterEndedTime?.Invoke(this,
                    new StopWatchEventArgs() { CounterLabel = "15:00", Ticks = DateTime.Now.Ticks });

                return true;
            }

            return false;
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            // Repeated calls raise CounterStopped only once per run.
            if(!_isRunning)
                return;

            _isRunning = false;
            _token.Cancel();

            CounterStopped?.Invoke(this, new StopWatchEventArgs { CounterLabel = _counterLabel, Ticks = DateTime.Now.Ticks });
        }

        /// <summary>
        /// Determines whether the counter is running.
        /// </summary>
        public bool IsRunning()
        {
            return _isRunning;
        }

        public void ReinvokeChanged()
        {
            HandleChangedEndedEvent(false);
        }

        /// <summary>
        /// Attaches the empty private handlers, and each call adds another copy.
        /// </summary>
        public void SubscribeEvents()
        {
            CounterStarted += OnCounterStarted;
            CounterStopped += StopWatchOnCounterStopped;
            CounterEndedTime += StopWatchOnCounterEndedTime;
            CounterChanged += StopWatchOnCounterChanged;
        }

        public void Dispose()
        {
            CounterStarted -= OnCounterStarted;
            CounterStopped -= StopWatchOnCounterStopped;
            CounterEndedTime -= StopWatchOnCounterEndedTime;
            CounterChanged -= StopWatchOnCounterChanged;
        }

        private void OnCounterStarted(object sender, StopWatchEventArgs e)
        {
        }

        private void StopWatchOnCounterChanged(object sender, StopWatchEventArgs e)
        {
        }

        private void StopWatchOnCounterEndedTime(object sender, StopWatchEventArgs e)
        {
        }

        private void StopWatchOnCounterStopped(object sender, StopWatchEventArgs e)
        {
        }
    }
}
