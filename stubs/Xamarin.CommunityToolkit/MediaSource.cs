// Stand-in for Xamarin.CommunityToolkit (not served here): media sources for MediaElement and
// CameraView. A string converts to a UriMediaSource when it is an absolute non-file URI, else to
// a FileMediaSource.
using System;

namespace Xamarin.CommunityToolkit.Core
{
    public abstract class MediaSource
    {
        public static implicit operator MediaSource(string source)
        {
            if (string.IsNullOrEmpty(source)) return null;
            return Uri.TryCreate(source, UriKind.Absolute, out var uri) && !uri.IsFile
                ? new UriMediaSource { Uri = uri }
                : (MediaSource)new FileMediaSource { File = source };
        }
    }

    public sealed class FileMediaSource : MediaSource
    {
        public string File { get; set; }
        public override string ToString() => File;
    }

    public sealed class UriMediaSource : MediaSource
    {
        public Uri Uri { get; set; }
        public override string ToString() => Uri?.ToString();
    }
}
