/*
 * Splits stopwatch control from its four events, so a listener can hold IStopWatchEvents alone.
 * Resume takes a tick count and returns a Task to await.
 */
using System;
using System.Threading.Tasks;

namespace LORRERA.Custom_Elements.StopWatchControl {
    public interface IStopWatch : IStopWatchEvents {
        void Start();
        void Stop();
        Task Resume(long ticks);
        bool IsRunning();
        void ReinvokeChanged();
    }

    public interface IStopWatchEvents {
        event EventHandler<StopWatchEventArgs> CounterStarted;
        event EventHandler<StopWatchEventArgs> CounterChanged;
        event EventHandler<StopWatchEventArgs> CounterEndedTime;
        event EventHandler<StopWatchEventArgs> CounterStopped;
    }
}
