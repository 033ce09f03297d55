/*
 * Sends an exception's full text to the registered IRemoteLogger, tagged ERROR.
 */
using System;
using Xamarin.Forms;

namespace LORRERA
{
	public static class AsyncErrorHandler
    {
        public static void HandleException(Exception exception)
        {
            DependencyService.Get<IRemoteLogger>().Log("ERROR", exception.ToString());
        }
    }
}
