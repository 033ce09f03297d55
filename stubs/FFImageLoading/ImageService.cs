// Stand-in for FFImageLoading (not served here): ImageService.Instance.Initialize(Configuration), which
// App.xaml.cs calls once at start. The configuration is only kept; images are not downloaded or cached.
using FFImageLoading.Config;

namespace FFImageLoading
{
    public class ImageService
    {
        public static ImageService Instance { get; } = new ImageService();

        internal Configuration Config { get; private set; } = new Configuration();

        public void Initialize(Configuration configuration) => Config = configuration ?? new Configuration();
    }
}
