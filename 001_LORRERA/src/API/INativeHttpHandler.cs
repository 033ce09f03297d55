/*
 * Supplies the platform HttpClientHandler that CustomHttpClient wraps in LoggingHandler.
 */
using System.Net.Http;

namespace LORRERA.API {
    public interface INativeHttpHandler {

        HttpClientHandler GetHandler();
    }
}
