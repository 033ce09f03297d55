/*
 * Task states numbered from 1, so the value 0 matches none of them.
 */
namespace LORRERA.CustomElements.Tasks {
    public enum StatusTaskEnum {
        Pending = 1,
        Completed = 2,
        Canceled = 3
    }
}
