using System;

namespace LORRERA.Custom_Elements.StopWatchControl
{
    /// <summary>
    /// Event data carrying a counter label and a tick count, both freely settable.
    /// </summary>
    public class StopWatchEventArgs : EventArgs
    {
        #region Public Properties

        public string CounterLabel { get; set; }
        public long Ticks { get; set; }
        #endregion
    }
}
