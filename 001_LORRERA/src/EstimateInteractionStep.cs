/*
 * Steps of an estimate interaction: remote start, remote end and manual entry.
 */
namespace LORRERA {
    public enum EstimateInteractionStep {
        RemoteEstimateStart, RemoteEstimateEnd, ManualEntry
    }
}
