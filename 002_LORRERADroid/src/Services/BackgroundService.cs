// Stand-in for the Android foreground service that keeps the app alive with a notification while it is in
// the background (a device feature): it only prints "[background service] started: <message>" and
// "[background service] stopped" when its state changes.
using System;
using LORRERA.Notifications;

[assembly: Xamarin.Forms.Dependency(typeof(LORRERA.Droid.Services.BackgroundService))]

namespace LORRERA.Droid.Services
{
    public class BackgroundService : IBackgroundService
    {
        bool running;

        public string Message { get; set; }

        public void Start()
        {
            if (running) return;
            running = true;
            Console.WriteLine($"[background service] started: {Message}");
        }

        public void Stop()
        {
            if (!running) return;
            running = false;
            Console.WriteLine("[background service] stopped");
        }
    }
}
