using System.Net.Http;
using LORRERA.API;

[assembly: Xamarin.Forms.Dependency(typeof(LORRERA.Droid.Services.NativeHttpHandler))]

namespace LORRERA.Droid.Services
{
    /// <summary>On Android this is the platform's HTTP stack; here .NET's own handler.</summary>
    public class NativeHttpHandler : INativeHttpHandler
    {
        public HttpClientHandler GetHandler() => new HttpClientHandler();
    }
}
