/*
 * Shows a popup warning that location permission is incomplete and asks the user to grant
 * always-on location access. The constructor fills the message spans and button label according to
 * the permission state passed in. A tap on the permission button requests the LocationAlways
 * permission and, when enough access is obtained, starts the shared GeolocatorUpdater collecting.
 * On Android the popup then closes. On other platforms it switches to an error state that offers
 * the settings button instead.
 */
using System;
using LORRERA.API;
using LORRERA.Custom_Elements.Permissions;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Permissions = Xamarin.Essentials.Permissions;

namespace LORRERA.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WarningLocationPopup
    {
        /// <summary>
        /// Supplied by the caller, so collection started here runs on the caller's updater
        /// instance.
        /// </summary>
        private readonly GeolocatorUpdater GeolocatorUpdater;
        private PermissionsEnum _permissions;
        private IGetPermissions _getPermissions;

        public WarningLocationPopup(GeolocatorUpdater geolocatorUpdater, bool showErrorMessage = false,
            PermissionsEnum permission = PermissionsEnum.Denied)
        {
            InitializeComponent();
            GeolocatorUpdater = geolocatorUpdater;
            // This runs before the switch, so the popup can open directly in the error state. The
            // button label set below is then on a hidden button.
            if (showErrorMessage) ShowErrorMessage();
            _permissions = permission;

            // The two cases differ only in the button label. Any other enum value keeps the texts
            // defined in the XAML.
            switch (_permissions)
            {
                case PermissionsEnum.Denied:
                    span1.Text = "Permissão de localização incompleta. ";
                    span2.Text =
                        "Por favor, permita o aplicativo usar a sua localização em segundo plano";
                    span3.Text = " para o aplicativo ativar as funcionalidades de ";
                    span4.Text = "criação e acompanhamento de rota.";
                    span5.Text = "";
                    PermissionButton.Text = "MUDAR PERMISSÃO DE LOCALIZAÇÃO";
                    break;

                case PermissionsEnum.NotPrecise:
                    span1.Text = "Permissão de localização incompleta. ";
                    span2.Text =
                        "Por favor, permita o aplicativo usar a sua localização em segundo plano";
                    span3.Text = " para o aplicativo ativar as funcionalidades de ";
                    span4.Text = "criação e acompanhamento de rota.";
                    span5.Text = "";
                    PermissionButton.Text = "Ativar Permissão de Localização";
                    break;
            }
        }

        private async void Permission_OnClicked(object sender, EventArgs e)
        {
            // This placeholder label stays until the popup closes or the button is hidden.
            PermissionButton.Text = "SOLICITANDO...";
            if (Device.RuntimePlatform == Device.Android)
            {
                var statusNecessary = await Permissions.RequestAsync<Permissions.LocationAlways>();
                // Any result other than Denied starts collection, including statuses short of
                // Granted.
                if (statusNecessary != PermissionStatus.Denied)
                {
                    GeolocatorUpdater.StartCollecting();
                }
                else
                {
                    // Settings open only when the platform reports that a rationale should be
                    // shown.
                    if (Permissions.ShouldShowRationale<Permissions.LocationAlways>())
                        AppInfo.ShowSettingsUI();
                }

                // Popping only when the stack is non-empty avoids calling PopAsync with nothing to
                // remove.
                if (PopupNavigation.Instance.PopupStack.Count > 0)
                    await PopupNavigation.Instance.PopAsync();
            }
            else
            {
                var statusNecessary = await Permissions.RequestAsync<Permissions.LocationAlways>();

                if (statusNecessary != PermissionStatus.Granted)
                {
                    // As a fallback, when-in-use access alone is enough to start collecting. The
                    // error state is shown in either case.
                    var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                    if (status == PermissionStatus.Granted)
                    {
                        GeolocatorUpdater.StartCollecting();
                    }

                    ShowErrorMessage();
                    return;
                }

                if (statusNecessary == PermissionStatus.Granted)
                {
                    // Even on success the popup stays open and swaps to the error and settings
                    // layout rather than closing.
                    GeolocatorUpdater.StartCollecting();
                    ShowErrorMessage();
                }
            }
        }

        ///<summary>
        ///Exibe a mensagem de erro, caso o usuário nao tenha dado as permissões
        ///</summary>
        private void ShowErrorMessage()
        {
            LabelError.IsVisible = true;
            PermissionButton.IsVisible = false;
            SettingsButton.IsVisible = true;
            // Lets the user dismiss the popup by tapping outside it once the permission button is
            // gone.
            CloseWhenBackgroundIsClicked = true;
        }

        private async void Settings_OnClicked(object sender, EventArgs e)
        {
            // Settings open first, and the popup is then removed from the stack.
            AppInfo.ShowSettingsUI();
            await PopupNavigation.Instance.PopAsync();
        }
    }
}
