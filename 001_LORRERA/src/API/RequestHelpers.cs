namespace LORRERA.API
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Reactive.Linq;
    using System.Reactive.Threading.Tasks;
    using System.Text;
    using Flurl.Http;
    using static Services.JSONServices;
    using Newtonsoft.Json;
    using Splat;

    /// <summary>
    ///     Utilities for parsing and sending requests and responses.
    /// </summary>
    public static class RequestHelpers
    {
        /// <summary>
        /// Null properties are left out of the request JSON instead of being sent as null.
        /// </summary>
        private static readonly JsonSerializerSettings JSONSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        /// <summary>
        ///     Returns an observable (sequence) containing the parsed response from an API request.
        /// </summary>
        /// <typeparam name="T">The return value of the API in the case of a success.</typeparam>
        /// <param name="request">
        ///     The request object that will be posted to the API and returned in the sequence.
        /// </param>
        /// <returns>
        /// The observable (sequence) containing the parsed response from the API request (of type T).
        /// </returns>
        public static IObservable<T> Post<T>(this IObservable<Request> request)
        {
            // Sends once. With no connection it returns null instead of an observable, and a
            // failed send yields default(T).
            return Locator.Current.GetService<IRequestManager>().Post<T>(request, false, false, 7);
        }

        /// <summary>
        ///     Returns an observable (sequence) containing the parsed response from an API request.
        /// </summary>
        /// <typeparam name="T">The return value of the API in the case of a success.</typeparam>
        /// <param name="request">
        ///     The request object that will be posted to the API and returned in the sequence.
        /// </param>
        /// <returns>
        /// The observable (sequence) containing the parsed response from the API request (of type T).
        /// </returns>
        public static IObservable<T> PostWhenConnected<T>(this IObservable<Request> request)
        {
            // When offline or when the send fails, saves the request for later; the sequence then
            // yields default(T).
            return Locator.Current.GetService<IRequestManager>().Post<T>(request, true, false, 7);
        }

        /// <summary>
        ///     Returns an observable (sequence) containing the parsed response from an API request.
        /// </summary>
        /// <typeparam name="T">The return value of the API in the case of a success.</typeparam>
        /// <param name="request">
        ///     The request object that will be posted to the API and returned in the sequence.
        /// </param>
        /// <returns>
        /// The observable (sequence) containing the parsed response from the API request (of type T).
        /// </returns>
        public static IObservable<T> PostOnWiFiOnly<T>(this IObservable<Request> request)
        {
            // Requires Wi-Fi. On any other connection it returns null and nothing is saved; a
            // failed send yields default(T).
            return Locator.Current.GetService<IRequestManager>().Post<T>(request, false, true, 7);
        }

        /// <summary>
        ///     Returns an observable (sequence) containing the parsed response from an API request.
        /// </summary>
        /// <typeparam name="T">The return value of the API in the case of a success.</typeparam>
        /// <param name="request">
        ///     The request object that will be posted to the API and returned in the sequence.
        /// </param>
        /// <returns>
        /// The observable (sequence) containing the parsed response from the API request (of type T).
        /// </returns>
        public static IObservable<T> PostWhenConnectedToWiFi<T>(this IObservable<Request> request)
        {
            // Requires Wi-Fi. On any other connection, or on failure, the request is saved and
            // default(T) is emitted.
            return Locator.Current.GetService<IRequestManager>().Post<T>(request, true, true, 7);
        }

        /// <summary>
        ///     Returns an observable (sequence) containing the serialized JSON request object as a byte array.
        /// </summary>
        /// <param name="request">
        ///     The request object that will be serialized into JSON and converted into a byte array.
        /// </param>
        /// <returns>
        /// The observable (sequence) containing the serialized JSON request object as a byte array.
        /// </returns>
        public static IObservable<byte[]> ToByteArray(this IObservable<Request> request)
        {
            // Body is the form field transacao= followed by the JSON, URI-escaped and UTF-8
            // encoded.
            return request.Select(x => x.ToJsonString().ToUrlEncodedString());
        }

        private static IObservable<string> PostRequest(byte[] bytes, string address)
        {
            var byteArrayConent = new System.Net.Http.ByteArrayContent(bytes);
            {
                // Declares a form post, which matches the transacao= field prefix in the body.
                byteArrayConent.Headers.Add("Content-type", "application/x-www-form-urlencoded");
                return Flurl.Http.GeneratedExtensions.SendAsync(address,
                    HttpMethod.Post,
                    byteArrayConent)
                                             .ReceiveString()
                                             .ToObservable()
                                             .Finally(byteArrayConent.Dispose);
            }
        }

        /// <summary>
        ///     Returns an observable (sequence) containing the response from the specified API
        ///     address as a string.
        /// </summary>
        /// <param name="observable">
        ///     The observable (sequence) of JSON request objects in byte array form.
        /// </param>
        /// <param name="address">
        ///     The API address to which the byte array will be sent.
        /// </param>
        /// <returns>
        ///     The observable (sequence) containing the response from the specified API
        ///     address as a string.
        /// </returns>
        public static IObservable<string> Post(this IObservable<byte[]> observable, string address)
        {
            // SelectMany sends one request per byte array and merges the replies, so with several
            // inputs the replies may come back in a different order.
            return observable.SelectMany(x => PostRequest(x, address));
        }

        /// <summary>
        ///     Returns an observable (sequence) containing the API response, deserialized
        ///     into the appropriate type T.
        /// </summary>
        /// <typeparam name="T">The return value of the API in the case of a success.</typeparam>
        /// <param name="observable">The observable (sequence) of JSON request objects in string form.</param>
        /// <returns>
        ///     The observable (sequence) containing the API response parsed into
        ///     the appropriate return type T.
        /// </returns>
        public static IObservable<T> Decode<T>(this IObservable<string> observable)
        {
            // The backend answers with a JSON array; only its first element is used, and an empty
            // array yields default(T).
            return observable.Select(content => JsonConvert.DeserializeObject<IList<T>>(content).FirstOrDefault());
        }

        /// <summary>
        ///     Converts a request object into a JSON string representation.
        /// </summary>
        /// <param name="request">The request to convert.</param>
        /// <returns>The request object as a JSON string prefixed with the form field name.</returns>
        public static string ToJsonString(this Request request)
        {
            // A null request yields null, not a transacao= string.
            if (request == null)
            {
                return null;
            }

            string jsonString = JsonConvert.SerializeObject(request, RequestHelpers.JSONSettings);

            return "transacao=" + jsonString;
        }

        /// <summary>
        ///     Returns the given string content as an array of bytes encoded
        ///     with urlencoded settings.
        /// </summary>
        /// <param name="content">The string content to be converted.</param>
        /// <returns>The resulting array of bytes.</returns>
        public static byte[] ToUrlEncodedString(this string content)
        {
            var escapedContent = new StringBuilder();

            var indx = 0;
            // The field name up to the first '=' is kept as is; the value also has form delimiters escaped.
            var valueStart = content.IndexOf('=') + 1;
            escapedContent.Append(Uri.EscapeUriString(content.Substring(0, valueStart)));
            indx = valueStart;
            // Uri.EscapeUriString throws on very long input on older frameworks, so the content is
            // escaped in chunks of 10,240 characters.
            const int MaxBufferSize = 1024 * 10;
            // Strict < leaves the last chunk for the final append, even when it is full or empty.
            // For example, 25,000 characters give two full chunks, then 4,520.
            while (indx + MaxBufferSize < content.Length)
            {
                var substring = content.Substring(indx, MaxBufferSize);
                escapedContent.Append(EscapeFormValue(substring));
                indx += MaxBufferSize;
            }

            var finalSubstring = content.Substring(indx);
            escapedContent.Append(EscapeFormValue(finalSubstring));

            // Escaped text is ASCII, so UTF-8 yields one byte per character.
            return Encoding.UTF8.GetBytes(escapedContent.ToString());
        }

        private static string EscapeFormValue(string value)
        {
            return Uri.EscapeUriString(value).Replace("&", "%26").Replace("+", "%2B").Replace("=", "%3D");
        }
    }
}
