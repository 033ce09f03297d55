/*
 * Sends tagged log text and sets the device identifier and CPF values.
 */
namespace LORRERA {
    public interface IRemoteLogger {
        void Log(string tag, string text);
        void SetDeviceIdentifier(string identifier);
        void SetCPF(string cpf);
    }
}
