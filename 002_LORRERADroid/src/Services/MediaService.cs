using System;
using System.IO;
using LORRERA.Services;

[assembly: Xamarin.Forms.Dependency(typeof(LORRERA.Droid.Services.MediaService))]

namespace LORRERA.Droid.Services
{
    /// <summary>The phone's gallery is the Pictures folder in the app's data folder.</summary>
    public class MediaService : IMediaService
    {
        public void SaveImageInGallery(byte[] imageByte, string filename)
        {
            var path = Path.Combine(DataFolder.Sub("Pictures"), Path.GetFileName(filename));
            File.WriteAllBytes(path, imageByte);
            Console.WriteLine($"[gallery] saved {path}");
        }
    }
}
