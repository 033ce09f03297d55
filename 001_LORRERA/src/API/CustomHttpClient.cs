/*
 * Builds HttpClient instances whose pipeline is the platform handler wrapped in LoggingHandler.
 * LoggingHandler numbers requests with a static counter shared by every instance and can write
 * request and response bodies to Logger. With both logging switches false it forwards each call
 * unchanged. The client timeout comes from WebService.TIMEOUT.
 */
using System;
using System.Net.Http;
using LORRERA.Services;
using Xamarin.Forms;

namespace LORRERA.API {
    public class LoggingHandler : DelegatingHandler {
        static long RequestNumber = 0L;

        public LoggingHandler(HttpMessageHandler innerHandler)
            : base(innerHandler) {
        }

        static readonly bool remoteLogging = false;
        static readonly bool isLogging = false;

        protected override async System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken) {
            if (!isLogging && !remoteLogging) {
                // This early return skips the counter bump and every body read.
                return await base.SendAsync(request, cancellationToken);
            }

            // The counter is incremented before use, so the first logged request is number 1; D5
            // pads it, so 7 prints as 00007.
            var requestNumber = RequestNumber += 1L;

            if (request.Content != null) {

                var content = await request.Content.ReadAsByteArrayAsync();

                var contentString = System.Text.Encoding.UTF8.GetString(content, 0, content.Length);

                if (remoteLogging) {
                    Logger.I("HTTPS", $"{requestNumber:D5} > {contentString}");
                }

            }
            var response = await base.SendAsync(request, cancellationToken);
            if (response.Content != null) {

                // The body is read after the inner send returns, so the logged text is the whole
                // response.
                var content = await response.Content.ReadAsByteArrayAsync();

                var contentString = System.Text.Encoding.UTF8.GetString(content, 0, content.Length);
                if (remoteLogging) {
                    Logger.I("HTTPS", $"{requestNumber:D5} < {contentString}");
                }

            }
            return response;
        }
    }

    public static class CustomHttpClient {
        public static HttpClient HttpClient() {
            HttpClientHandler clientHandler = null;

            // Falls back to a plain HttpClientHandler when resolving or building the platform
            // handler throws.
            try {
                clientHandler = DependencyService.Get<INativeHttpHandler>().GetHandler();
            } catch (Exception) {
                clientHandler = new HttpClientHandler();
            }

            return new HttpClient(new LoggingHandler(clientHandler)) {
                Timeout = WebService.TIMEOUT
            };
        }
    }
}
