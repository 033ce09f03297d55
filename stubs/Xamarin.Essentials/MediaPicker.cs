// Stand-in for Xamarin.Essentials.MediaPicker (the phone's camera and gallery): the "photo" is an
// existing file whose path comes from LORRERA_PHOTO or, when that is unset, from a line typed on
// standard input after the prompt "[media] photo file path:". An empty answer is a cancel (null).
using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public class FileResult
    {
        public FileResult(string fullPath) { FullPath = fullPath; }
        public string FullPath { get; }
        public string FileName => Path.GetFileName(FullPath);
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public static class MediaPicker
    {
        public static Task<FileResult> PickPhotoAsync() => Task.FromResult(AskForPhoto());
        public static Task<FileResult> CapturePhotoAsync() => Task.FromResult(AskForPhoto());

        static FileResult AskForPhoto()
        {
            var path = Environment.GetEnvironmentVariable("LORRERA_PHOTO");
            if (string.IsNullOrEmpty(path))
            {
                Console.WriteLine("[media] photo file path:");
                path = Console.In.ReadLine();
            }
            path = path?.Trim().Trim('"', '\'');
            if (string.IsNullOrEmpty(path)) return null;
            if (path.StartsWith("~/"))
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path.Substring(2));
            if (!File.Exists(path))
            {
                Console.WriteLine($"[media] no file at {path}");
                return null;
            }
            return new FileResult(Path.GetFullPath(path));
        }
    }
}
