/*
 * Lists the technician's notifications and turns a tapped entry into a dispatched open
 * notification. Update reloads the list and the pending total from the service and stores the
 * total on the app data. It runs from the constructor, from RefreshCommand and from UpdateByEvent.
 * TouchNotificationItem marks an unread item read and registers its data as pending on the app's
 * NotificationOpened. It then closes this modal and lets CheckNotificationOpen route the
 * notification to the screen registered for it.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using LORRERA.Services;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA.PageModels
{
    public class NotificationListPageModel : LORRERAPageModel, ITimeAwareModel
    {
        private ObservableCollection<Services.NotificacaoItem> _AllItems;
        private Services.NotificacaoItem _Item;
        private ICommand _RefreshCommand;
        private ICommand _TouchNotificationItemCommand;
        private ICommand _EnviarNotificacaoCommand;
        private System.DateTime _Date;
        private bool _IsLoading;

        public NotificationListPageModel ()
        {

            AwareEvenOffline = true;
            HasBackButton = true;
            PageTitle = "Lista de Notificações";
            QuickBarVisible = false;
            TabBarVisible = false;
            PageTitleVisible = true;
            RefreshCommand = new Command(async () =>
            {

                await Update(Date);
            });

            TouchNotificationItemCommand = new Command(async () =>
            {

                await TouchNotificationItem();
            });

            EnviarNotificacaoCommand = new Command(async () =>
            {

                await Service.NotificacaoEnviar();
            });

            // Not awaited, so the constructor returns before the first load completes.
            Update(Date).GetAwaiter();
        }

        public ObservableCollection<Services.NotificacaoItem> AllItems
        {
            get { 

                return _AllItems; 
            }
            set { this.RaiseAndSetIfChanged(ref _AllItems, value); }
        }

        public Services.NotificacaoItem Item
        {
            get { return _Item; }
            set { this.RaiseAndSetIfChanged(ref _Item, value); }
        }


        public ICommand RefreshCommand
        {
            get { return _RefreshCommand; }
            set { this.RaiseAndSetIfChanged(ref _RefreshCommand, value); }
        }

        public ICommand TouchNotificationItemCommand
        {
            get { return _TouchNotificationItemCommand; }
            set { this.RaiseAndSetIfChanged(ref _TouchNotificationItemCommand, value); }
        }

        public ICommand EnviarNotificacaoCommand
        {
            get { return _EnviarNotificacaoCommand; }
            set { this.RaiseAndSetIfChanged(ref _EnviarNotificacaoCommand, value); }
        }

        public DateTime Date { get => _Date; set => this.RaiseAndSetIfChanged(ref _Date, value); }

        public bool IsLoading { get => _IsLoading; set => this.RaiseAndSetIfChanged(ref _IsLoading, value); }

        /// <summary>
        /// Runs through ITimeAwareModel; because it is async void, an exception from Update is
        /// raised on the synchronization context instead of being returned.
        /// </summary>
        public async void UpdateByEvent(DateTime date)
        {

            await Update(date);

        }


        public async Task<Unit> Update(DateTime date)
        {
            // IsBusy changes are posted to the main thread, while IsLoading is set on whatever
            // thread runs Update.
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy = true;
            });

            // There is no catch: a failed service call reaches the caller after the finally block
            // has reset both flags.
            try
            {
                IsLoading = true;

                var user = this.AppData.CurrentUser;

                var result = await Service.NotificacaoLista(user.ID_PRESTADOR_TECNICO);
                // The whole collection is replaced, so AllItems raises one change instead of one
                // per item.
                AllItems = new ObservableCollection<NotificacaoItem>(result);

                var response = await Service.NotificacaoTotalPendente(user.ID_PRESTADOR_TECNICO);

                (Xamarin.Forms.Application.Current as App).Data.NotificationTotalPending = response;
            }
            finally
            {
                IsLoading = false;

                Device.BeginInvokeOnMainThread(() =>
                {
                    IsBusy = false;
                });
            }

            return Unit.Default;
        }

        private async Task<Unit> TouchNotificationItem()
        {

            
            if (Item != null)
            {
                try
                {
                    var app = (Xamarin.Forms.Application.Current as App);

                    // Only an unread item, one with no ReadAt, leads to the server call and the
                    // refresh.
                    if (!Item.ReadAt.HasValue)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            IsBusy = true;
                        });

                        try
                        {
                            var user = AppData.CurrentUser;

                            await Service.NotificacaoMarcarLida(Item.UUID, user.ID_PRESTADOR_TECNICO);

                            // The list reloads only if the tapped item is still in the current
                            // collection.
                            if (Item != null && AllItems.Contains(Item))
                            {
                                await Update(Date);
                            }

                            var t = await this.Service.NotificacaoTotalPendente(user.ID_PRESTADOR_TECNICO);

                            app.Data.NotificationTotalPending = t;
                        }
                        finally
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                IsBusy = false;
                            });
                        }
                    }

                    // The entry's UUID becomes the notification ID, which CheckNotificationOpen
                    // later passes to the badge service.
                    Item.NotificationData.NotificationID = Item.UUID;
                    app.NotificationOpened.NotificationOpenedAdd(Item.NotificationData);

                    // Waits about 500 ms before the modal closes, then clears the selection on the
                    // main thread.
                    await Task.Delay(TimeSpan.FromMilliseconds(500)).ContinueWith(_ =>
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Item = null;

                        });
                    });

                    // The list is popped first, so the target screen's callback runs after this
                    // modal has left the stack.
                    await this.PopModal();

                    // When no registered route matches, the pending notification is dropped so it
                    // is not dispatched later.
                    if (!app.NotificationOpened.CheckNotificationOpen())
                    {
                        app.NotificationOpened.Notification = null;

                    }
                }
                catch (Exception)
                {
                    // Any failure along the way, including the read marking, ends in one generic
                    // alert on the current page.
                    var current = this.GetCurrentPage() as ContentPage;

                    await current.DisplayAlert("Ops!", "Problema na alteração da notificação", "Ok");
                }
            }
            return Unit.Default;
        }
    }
}
