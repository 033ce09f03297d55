/*
 * Chooses the app's starting page from the saved login and the connection state. Offline with a
 * saved login, the cached user is checked. Online with a saved login, the server login is retried.
 * With no saved login, credentials are cleared and signup becomes the root. Each path resets the
 * navigation root to either the home or the signup page model, and AppData.CurrentUser is set only
 * on the way to home.
 */
using System;
using System.Reactive.Linq;
using LORRERA.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    public class CheckLoginPageModel : LORRERAPageModel
    {
        /// <summary>
        /// Routing starts as soon as the page model is constructed, and TryLogin is started without
        /// being awaited.
        /// </summary>
        public CheckLoginPageModel()
        {

            //Primeiro vejo se tem conexão
            if (Service.CurrentConnectionState == ConnectionState.Offline)
            {
                //Caso desconectado, vejo se tem o CPF salvo
                if (string.IsNullOrEmpty(Settings.Login))
                {
                    // Both credentials are blanked so no password is left behind without a login.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Settings.Login = string.Empty;
                        Settings.Password = string.Empty;
                        this.SetNewRootAndResetAsync<SignupPageModelNavigator>();
                    });
                }
                else
                    OfflineLogin();
            }
            else
            {
                //Caso online, verifico se já fez o login ao menos antes
                if (!(string.IsNullOrEmpty(Settings.Login)))
                {
                    IsBusy = true;
                    TryLogin();
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Settings.Login = string.Empty;
                        Settings.Password = string.Empty;
                        this.SetNewRootAndResetAsync<SignupPageModelNavigator>();
                    });
                }

            }
        }

        private void OfflineLogin()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                //Vejo se tem perfil cadastrado
                var user = await CacheManager.GetCurrentUser();
                // The cached profile counts only if its CPF matches the saved login, so a
                // different saved CPF drops the cache and goes to signup.
                if (user == null || user.NR_CPF != Settings.Login)
                {
                    //Remove usuário atual da cache
                    CacheManager.RemoveCurrentUserFromCache();
                    
                    await this.SetNewRootAndResetAsync<SignupPageModelNavigator>();
                    return;
                }

                // The user is stored before the root reset so the home page finds it already set.
                AppData.CurrentUser = user;
                await this.SetNewRootAndResetAsync<CustomHomePageModel>();
            });
        }

        private async System.Threading.Tasks.Task<bool> TryLogin()
        {
            var CPF = Settings.Login;
            var Password = Settings.Password;

            Services.Responses.PrestadorTecnico user = null;

            // The connection is checked again because it may have changed since the constructor
            // ran; offline falls back to the cache.
            if (Service.CurrentConnectionState != ConnectionState.Offline)
            {
                var ret = await Service.LoginTecnico(CPF, Password, true);
                // Only MessageCode 1 counts as success; a null response or any other code leaves
                // user null.
                if (ret?.MessageCode == 1)
                    user = ret.TECNICO;
            }
            else
                user = await CacheManager.GetCurrentUser();

            if (user != null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    AppData.CurrentUser = user;
                    this.SetNewRootAndResetAsync<CustomHomePageModel>();
                });
                return true;
            }
            else
            {
                // A failed login wipes the saved credentials and the current user, so the next
                // start takes the constructor's empty-login branch straight to signup.
                Device.BeginInvokeOnMainThread(() =>
                {
                    Settings.Login = string.Empty;
                    Settings.Password = string.Empty;
                    AppData.CurrentUser = null;
                    this.SetNewRootAndResetAsync<SignupPageModelNavigator>();
                });
                return false;
            }
        }
    }
}
