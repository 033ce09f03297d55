// Stand-in for the remote log service (an outside service): entries go to standard error as
// "[remote log] TAG: text", away from the screen; the device id and CPF are only kept.
using System;

[assembly: Xamarin.Forms.Dependency(typeof(LORRERA.Droid.Services.RemoteLogger))]

namespace LORRERA.Droid.Services
{
    public class RemoteLogger : IRemoteLogger
    {
        public string DeviceIdentifier { get; private set; }
        public string CPF { get; private set; }

        public void Log(string tag, string text) => Console.Error.WriteLine($"[remote log] {tag}: {text}");
        public void SetDeviceIdentifier(string identifier) => DeviceIdentifier = identifier;
        public void SetCPF(string cpf) => CPF = cpf;
    }
}
