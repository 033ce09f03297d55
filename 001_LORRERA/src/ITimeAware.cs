/*
 * Exposes a read-only Date for objects that carry a point in time.
 */
using System;

namespace LORRERA {
    public interface ITimeAware {
        DateTime Date { get; }
    }
}
