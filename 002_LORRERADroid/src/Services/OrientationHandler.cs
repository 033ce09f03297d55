// Stand-in for the screen rotation lock (a device feature): the terminal has no orientation, so it only
// prints "[orientation] landscape" or "[orientation] portrait".
using System;

[assembly: Xamarin.Forms.Dependency(typeof(LORRERA.Droid.Services.OrientationHandler))]

namespace LORRERA.Droid.Services
{
    public class OrientationHandler : IOrientationHandler
    {
        public void ForceLandscape() => Console.WriteLine("[orientation] landscape");
        public void ForcePortrait() => Console.WriteLine("[orientation] portrait");
    }
}
