// Stand-in for FFImageLoading.Config (not served here): the Configuration passed to ImageService.Initialize.
using System.Net.Http;

namespace FFImageLoading.Config
{
    public class Configuration
    {
        public HttpClient HttpClient { get; set; }
    }
}
