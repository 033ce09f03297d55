/*
 * Holds a OneSignal user ID together with its push token.
 */
namespace LORRERA;

public struct OneSignalIdentifiers
{
    public string UserID { get; set; }
    public string PushToken { get; set; }
}
