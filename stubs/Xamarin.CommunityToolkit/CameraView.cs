// Stand-in for Xamarin.CommunityToolkit (not served here): CameraView as a plain stand-in of a
// camera. It is available once placed on a page; in Video mode the first Shutter() starts a
// "recording" and the next one ends it, raising MediaCaptured with the video file named by the
// environment variable LORRERA_CAMERA_VIDEO, or else typed on the console.
using System;
using Xamarin.CommunityToolkit.Core;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    public enum CameraCaptureMode { Default, Photo, Video }
    public enum CameraFlashMode { Off, On, Auto }
    public enum CameraOptions { Default, Front, Back }

    public class MediaCapturedEventArgs : EventArgs
    {
        public MediaCapturedEventArgs(FileMediaSource video) => Video = video;
        public FileMediaSource Video { get; }
    }

    public class CameraView : View
    {
        bool _announced, _recording;

        public CameraCaptureMode CaptureMode { get; set; }
        public CameraFlashMode FlashMode { get; set; }
        public CameraOptions CameraOptions { get; set; }
        public double Zoom { get; set; } = 1;
        public double MaxZoom => 10;

        public event EventHandler<MediaCapturedEventArgs> MediaCaptured;
        public event EventHandler<bool> OnAvailable;

        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent == null || _announced) return;
            _announced = true;
            Device.BeginInvokeOnMainThread(() => OnAvailable?.Invoke(this, true));
        }

        public void Shutter()
        {
            if (CaptureMode != CameraCaptureMode.Video) return;
            _recording = !_recording;
            Console.WriteLine(_recording ? "[camera] recording video..." : "[camera] recording stopped");
            if (_recording) return;
            var path = Environment.GetEnvironmentVariable("LORRERA_CAMERA_VIDEO");
            if (string.IsNullOrWhiteSpace(path))
            {
                Console.Write("[camera] path of the recorded video file: ");
                path = Console.ReadLine();
            }
            if (!string.IsNullOrWhiteSpace(path))
                MediaCaptured?.Invoke(this, new MediaCapturedEventArgs(new FileMediaSource { File = path.Trim() }));
        }
    }
}
