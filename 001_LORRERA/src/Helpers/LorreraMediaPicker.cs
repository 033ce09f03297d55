/*
 * Gets a photo from the device camera, or from the gallery on an iOS simulator, after asking for
 * camera and storage permissions. It copies the photo into the app's local storage and returns
 * that file's path, or null. IsMediaPickerOpen is true from just before the picker opens until the
 * photo is saved, the picker is cancelled or an error occurs.
 */
using System;
using Xamarin.Essentials;
using System.IO;
using PCLStorage;
using System.Threading.Tasks;

namespace LORRERA.Helpers
{
    public static class LorreraMediaPicker
    {
        public static bool IsMediaPickerOpen { get; private set; } = false;

        public static async Task<string> GetPhotoAsync()
        {
            try
            {
                // Ask for permissions
                var hasCameraAccess = await CheckPermission(new Permissions.Camera(), "Acessar a camera");

                // On Android with major version 13 or higher, the storage permission is not
                // requested and counts as granted.
                var hasGalleryAccess = DeviceInfo.Platform == DevicePlatform.Android && DeviceInfo.Version.Major >= 13
                    ? true
                    : await CheckPermission(new Permissions.StorageWrite(), "Acessar as fotos");

                // Continues when at least one of the two permissions is granted; only when both
                // are refused does it return null.
                if (!(hasCameraAccess || hasGalleryAccess))
                {
                    return null;
                }
                IsMediaPickerOpen = true;

                // Take/Select Photo
                FileResult photo;
                if(DeviceInfo.Platform == DevicePlatform.iOS && DeviceInfo.DeviceType == DeviceType.Virtual)
                {
                    // If you are on an Apple iOS Simulator, the camera is not available.  If we try to call the camera in this scenario, the application will crash
                    photo = await MediaPicker.PickPhotoAsync();
                }
                else
                    photo = await MediaPicker.CapturePhotoAsync();

                return await LoadPhotoAsync(photo);
            }
            catch (Exception)
            {
                // Any exception from the picker or the file copy ends in null, with the open flag
                // cleared.
                IsMediaPickerOpen = false;
                return null;
            }
        }

        private static async Task<string> LoadPhotoAsync(FileResult photo)
        {
            // cancelled
            if (photo == null)
            {
                IsMediaPickerOpen = false;
                return null;
            }

            // save the file into local storage
            var outputFile = await PCLStorage.FileSystem.Current.LocalStorage.CreateFileAsync(photo.FileName, CreationCollisionOption.ReplaceExisting);

            using (var stream = await photo.OpenReadAsync())
            using (var newStream = await outputFile.OpenAsync(PCLStorage.FileAccess.ReadAndWrite))
                await stream.CopyToAsync(newStream);

            IsMediaPickerOpen = false;

            return outputFile.Path;
        }

        private static async Task<bool> CheckPermission(Permissions.BasePermission permission, string message)
        {
            if (permission == null)
            {
                throw new ArgumentNullException(nameof(permission));
            }

            // Starts false, so an Unknown status after the request also yields false.
            var hasPermissions = false;
            try
            {
                var status = await permission.CheckStatusAsync();
                if (status != PermissionStatus.Granted)
                {
                    // On iOS once a permission has been denied it may not be requested again from the application
                    permission.ShouldShowRationale();

                    status = await permission.RequestAsync();
                }

                if (status == PermissionStatus.Granted)
                {
                    hasPermissions = true;
                }
                else if (status != PermissionStatus.Unknown)
                {
                    hasPermissions = false;
                }
            }
            catch
            {
                // Failures while checking or requesting count as a refusal rather than propagating
                // to the caller.
                hasPermissions = false;
            }

            return hasPermissions;
        }
    }
}
