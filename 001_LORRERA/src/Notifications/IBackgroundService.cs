/*
 * A background service with a settable Message that is started and stopped explicitly.
 */
namespace LORRERA.Notifications {
    public interface IBackgroundService {

        string Message { get; set; }

        void Start();

        void Stop();
    }
}
