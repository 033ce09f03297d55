/*
 * After AppHost.StartFresh, waits up to twenty seconds for the root page to become CheckCPFPage,
 * then checks that the screen shows the CPF entry.
 */
using System;
using Android.Terminal;
using Xunit;

namespace LORRERA.Tests
{
    [Collection(AppHost.Collection)]
    public class StartTests
    {
        [Fact]
        public void WithNoStoredLoginTheStartLeadsToTheCpfPage()
        {
            AppHost.StartFresh();

            Assert.True(Host.Pump(TimeSpan.FromSeconds(20), () => AppHost.Root is CheckCPFPage), Host.Screen());
            Assert.Contains("entry \"Entre seu CPF\"", Host.Screen());
        }
    }
}
