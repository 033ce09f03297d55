/*
 * Static shortcuts that look up the platform's IRemoteLogger on each call and pass it a device
 * identifier, a tagged log line or a CPF.
 */
using System;
namespace LORRERA
{
    using Xamarin.Forms;

    public static class Logger
    {
        public static void SetDeviceIdentifier(string identifier)
        {
            DependencyService.Get<IRemoteLogger>().SetDeviceIdentifier(identifier);
        }

        public static void I(string tag, string text)
        {
            DependencyService.Get<IRemoteLogger>().Log(tag, text);
        }

        public static void Cpf(String cpf)
        {
            DependencyService.Get<IRemoteLogger>().SetCPF(cpf);
        }
    }
}
