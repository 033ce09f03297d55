/*
 * Keeps one shared record of the notification the user opened and hands it to the screen
 * registered for its route. Screens register a route, type and callback with FunctionalyAdd. A
 * push payload or a tapped list entry is stored as the pending Notification through either
 * NotificationOpenedAdd overload. A later CheckNotificationOpen call finds the matching route,
 * runs its callback and clears the pending value. The static badge helpers work on the app icon
 * count through the platform IBadge service and swallow any error.
 */
using System;
using System.Collections.Generic;
using LORRERA.PageModels;
using LORRERA.Resolvers;
using LORRERA.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace LORRERA.Notifications
{
    public class NotificationOpened
    {
        public static string LORRERA_NOTIFICATION_COUNT = "LORRERA_NOTIFICATION_COUNT";
        private static NotificationOpened _instance;
        public NotificacaoData Notification { get; set; }
        /// <summary>
        /// Each entry pairs a route with a screen type, the callback that handles it and a flag
        /// that FunctionalyLoaded sets; routes stay unique because FunctionalyAdd skips repeats.
        /// </summary>
        public List<(string Route, Type Type, EventHandler<NotificacaoData>, bool loaded)> Functionalities { get; set; }

        public NotificationOpened()
        {

            Functionalities = new List<(string Route, Type Type, EventHandler<NotificacaoData>, bool loaded)>();
        }

        /// <summary>
        /// Creates the shared instance on the first call; every later call returns that same
        /// object.
        /// </summary>
        public static NotificationOpened GetInstance()
        {
            if (_instance == null)
            {
                _instance = new NotificationOpened();
            }
            return _instance;
        }

        /// <summary>
        /// If the route is already registered the call does nothing, so the first callback given
        /// for a route stays in force.
        /// </summary>
        public void FunctionalyAdd(string route, Type type, EventHandler<NotificacaoData> callback, bool loaded = false)
        {
            if (Functionalities.Exists(item => item.Route == route))
            {
                return;
            }
            Functionalities.Add(
                (route, type, callback, loaded)
                );
        }

        public void FunctionalyLoaded(Type type)
        {
            var index = Functionalities.FindIndex((item) => item.Type == type);

            if (index == -1)
            {
                return;
            }
            // The list holds value tuples, so the indexer returns a copy; the changed copy must be
            // written back or the flag is lost. Only the first entry of that type is marked.
            var aux = Functionalities[index];
            aux.loaded = true;
            Functionalities[index] = aux;
        }


        /// <summary>
        /// Stores the parsed payload as pending only when it has a route. It then marks the
        /// notification read on the server when there is an ID and a logged-in user, and swallows
        /// any failure of that call.
        /// </summary>
        public async void NotificationOpenedAdd(string notificationID, Dictionary<string,object> additionalData)
        {


            if(additionalData != null && additionalData.ContainsKey("route"))
                NotificationOpenedAdd(PayloadParser(notificationID, additionalData));

            if (!string.IsNullOrEmpty(notificationID))
            {
                try
                {
                    var service = (Xamarin.Forms.Application.Current as App).Service;
                    var appData = (Xamarin.Forms.Application.Current as App).Data;
                    if (appData?.CurrentUser != null)
                    {
                        await service.NotificacaoMarcarLida(notificationID, appData?.CurrentUser?.ID_PRESTADOR_TECNICO);
                    }
                }
                catch
                {
                }
            }
        }

        public void NotificationOpenedAdd(NotificacaoData notification)
        {
            Notification = notification;
        }

        public bool CheckNotificationOpen()
        {
            if (Notification == null)
            {
                return false;
            }

            // Returns false and keeps the pending notification when no route matches, so a later
            // call can still dispatch it.
            var index = Functionalities.FindIndex((item) => item.Route == Notification.Route);

            if (index == -1)
            {
                return false;
            }

            var aux = Functionalities[index];

            aux.Item3.Invoke(this, Notification);

            // Reports the opened notification ID to the platform badge service before the pending
            // value is dropped.
            DependencyService.Get<IBadge>().SetNotificationOpened(Notification.NotificationID);
            Notification = null;

            NotificationBadgeClear();

            return true;
        }

        

        /// <summary>
        /// Returns null when the payload is null or has no route. A date more than five days ahead
        /// is replaced by now; for example, a date ten days ahead gives TotalDays of 10, which is
        /// over 5. An empty visit ID becomes null.
        /// </summary>
        public NotificacaoData PayloadParser(string notificationID, Dictionary<string, object>  additionalData)
        {
            var date = DateTime.Now;
            var id = string.Empty;

            if (additionalData != null)
            {

                if (!additionalData.ContainsKey("route"))
                {
                    return null;
                }

                string route = additionalData["route"].ToString();

                if (additionalData.ContainsKey("date"))
                {
                    DateTime.TryParse(additionalData["date"].ToString(), out date);

                    if ((date - DateTime.Now).TotalDays > 5)
                    {
                        date = DateTime.Now;
                    }
                }

                if (additionalData.ContainsKey("id_visita_taki"))
                {
                    id = additionalData["id_visita_taki"].ToString();
                }

                return new NotificacaoData()
                {
                    NotificationID = notificationID,
                    Route = route,
                    Date = date,
                    VisitaTakiID = string.IsNullOrEmpty(id) ? null : id
                };
            }
            return null;
        }

        public static async void NotificationBadgeAdd()
        {
            try
            {
                var badvalue = await SecureStorage.GetAsync(NotificationOpened.LORRERA_NOTIFICATION_COUNT);
                // A missing value counts as 0 and one more is shown: a stored "3" gives a badge of
                // 4. A non-numeric value makes int.Parse throw, and the catch swallows it.
                var bad = string.IsNullOrEmpty(badvalue) ? 0 : int.Parse(badvalue);
                DependencyService.Get<IBadge>().SetBadge(++bad);
            }
            catch (Exception)
            {
            }
        }

        public static void NotificationBadgeClear()
        {
            try
            {
                DependencyService.Get<IBadge>().ClearBadge();
            }
            catch (Exception)
            {
            }
        }
    }
}
