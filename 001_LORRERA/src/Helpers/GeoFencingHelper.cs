/*
 * Turns a location fix into server-side geofence events for the technician's visits: an exit event
 * for the visit in progress and an entry event for the next one. Each visit object from the stats
 * is first swapped for the matching entry in the shared visit list. On a successful server call,
 * both copies are flagged and the visit is cached.
 */
using LORRERA.Services;
using System;
using System.Linq;
using Xamarin.Essentials;

namespace LORRERA.Helpers
{
    public class GeoFencingHelper
    {
        public async static void CheckGeoCodingEvents(double locationLatitude, double locationLongitude, AppData appData, WebService webService)
        {
            var currentVisita = appData.CurrentStats.ChamadoEmAndamento;

            if (currentVisita != null && JSONServices.Current.VisitasSubject.Value != null)
            {
                // Visits are matched by ID_VISITA_TAKI. If the list has no such visit, the result
                // is null and the exit check is skipped.
                currentVisita = JSONServices.Current.VisitasSubject.Value.FirstOrDefault(visit => visit.ID_VISITA_TAKI == currentVisita.ID_VISITA_TAKI);
            }

            if (currentVisita != null && currentVisita.CheckIfNeedEventOutLocal(locationLatitude, locationLongitude))
            {
                if (await webService.SaiuGeolocalizacaoVisita(currentVisita, appData.CurrentUser))
                {
                    // Sets TECNICO_SAIU_DO_LOCAL on the stats object, which may be a different instance
                    // from currentVisita after the swap above.
                    appData.CurrentStats.ChamadoEmAndamento.TECNICO_SAIU_DO_LOCAL = currentVisita.TECNICO_SAIU_DO_LOCAL = true;

                    CacheManager.CacheChamado(currentVisita);
                }
            }

            var nextVisita = appData.CurrentStats.ProximoChamado;

            if (nextVisita != null && JSONServices.Current.VisitasSubject.Value != null)
            {
                nextVisita = JSONServices.Current.VisitasSubject.Value.FirstOrDefault(visit => visit.ID_VISITA_TAKI == nextVisita.ID_VISITA_TAKI);
            }

            if (nextVisita != null && nextVisita.CheckIfNeedEventInLocal(locationLatitude, locationLongitude))
            {
                // Flags are set and the visit is cached only when the server call returns true; a
                // false result changes nothing.
                if (await webService.EntrouGeolocalizacaoVisita(nextVisita, appData.CurrentUser))
                {
                    appData.CurrentStats.ProximoChamado.TECNICO_NO_LOCAL = nextVisita.TECNICO_NO_LOCAL = true;

                    CacheManager.CacheChamado(nextVisita);
                }
            }
        }
    }
}
