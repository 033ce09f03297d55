/*
 * Sends a "chamados_status" analytics event for a status change on the current ChamadoEmAndamento,
 * with the seconds elapsed since the previous logged change, then saves the current time for the
 * next one.
 */
using System;
using System.Collections.Generic;
using LORRERA.API;
using Xamarin.Forms;

namespace LORRERA.FirebaseAnalytics
{
    public class AnalyticsService
    {
        public static IFirebaseAnalyticsService GetService()
        {
            return DependencyService.Get<IFirebaseAnalyticsService>();
        }

        public static void LogAlteracaoStatus(StatusMobile oldStatus, StatusMobile newStatus)
        {
            // With no ChamadoEmAndamento, nothing is logged and AlteracaoStatus is left unchanged.
            if (Settings.ChamadoEmAndamento == null)
                return;

            var now = DateTime.Now;
            var last = DateTime.MinValue;
            // long.MinValue means no earlier change was stored, so delta comes out as 0.
            if (Settings.AlteracaoStatus == long.MinValue)
                last = DateTime.Now;
            else
                last = DateTime.FromBinary(Settings.AlteracaoStatus);

            // A gap of 90.6 seconds is logged as 91.
            var delta = (long)Math.Round(Math.Abs((now - last).TotalSeconds));

            var service = AnalyticsService.GetService();

            service.LogEvent("chamados_status", new Dictionary<string, string> {
                { "chamado", Settings.ChamadoEmAndamento },
                { "novo_status", newStatus.ToString() },
                { "status_anterior", oldStatus.ToString() },
                { "delta", delta.ToString() }
            });

            // Storing now here makes the next delta count from this change.
            Settings.AlteracaoStatus = now.ToBinary();
        }
    }
}
