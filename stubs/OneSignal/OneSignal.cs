// Stand-in for the OneSignal push service SDK (not served here, and a push service is not rebuilt):
// the device's push registration answers at once with the id of this machine's user (LORRERA_PUSH_ID,
// default "local-device") and no push token.
using System;

namespace Com.OneSignal
{
    public delegate void IdsAvailableCallback(string playerID, string pushToken);

    public class OneSignal
    {
        public static OneSignal Current { get; } = new OneSignal();

        public void IdsAvailable(IdsAvailableCallback callback) =>
            callback(Environment.GetEnvironmentVariable("LORRERA_PUSH_ID") ?? "local-device", null);
    }
}
