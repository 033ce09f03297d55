/*
 * One shared instance holds three boolean switches, each starting true and settable only from
 * within the class.
 */
namespace LORRERA
{
    public class FeatureFlags
    {
        public static readonly FeatureFlags Current = new FeatureFlags();

        public bool Emergencial { get; private set; } = true;
        public bool AppStoreLoginWorkaround { get; private set; } = true;
        public bool ChecklistAgendamento { get; private set; } = true;
    }
}
