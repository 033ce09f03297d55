/*
 * A read-only Date, plus UpdateByEvent, which hands the model a new date.
 */
using System;

namespace LORRERA {
    public interface ITimeAwareModel {
        DateTime Date { get; }
        void UpdateByEvent(DateTime date);
    }
}
