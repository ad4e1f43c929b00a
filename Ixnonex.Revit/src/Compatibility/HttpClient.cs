/*
 * Rebuilds the small part of the System.Net.Http surface that callers use, on top of
 * HttpWebRequest. A request message carries a method, an absolute URI, a flat header list and
 * optional content. SendAsync runs the blocking Send on the thread pool. Send copies the headers,
 * writes the whole body, and then reads the full response into memory. That includes an
 * error-status response that arrives inside a WebException. Disposing a request or a response
 * disposes its content, while the client itself holds nothing.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Ixnonex.Revit.Compatibility
{
    /// <summary>
    /// The few HTTP types the bridge and the update check use, built on HttpWebRequest, which both
    /// the net48 and the net8.0-windows builds have. A response with a non-success status comes
    /// back as a response; a transport failure throws.
    /// </summary>
    internal sealed class HttpClient : System.IDisposable
    {
        /// <summary>
        /// Send applies this value to both Timeout and ReadWriteTimeout; for example, 30 seconds
        /// becomes 30000 ms for each.
        /// </summary>
        internal System.TimeSpan Timeout { get; set; } = System.TimeSpan.FromSeconds(100);

        internal async Task<string> GetStringAsync(System.Uri requestUri)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
            using var response = await SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new WebException("GET " + requestUri.GetLeftPart(System.UriPartial.Path) + " answered " + (int)response.StatusCode + ".");
            }

            // ReadAsStringAsync always decodes as UTF-8, whatever charset the response declares.
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the blocking HttpWebRequest calls on the thread pool, so Timeout holds on both
        /// targets.
        /// </summary>
        internal Task<HttpResponseMessage> SendAsync(HttpRequestMessage request) => Task.Run(() => Send(request));

        private HttpResponseMessage Send(HttpRequestMessage request)
        {
#pragma warning disable SYSLIB0014 // HttpWebRequest is the one HTTP client both targets share.
            // WebRequest.Create picks the request class from the URI scheme, so the cast holds for
            // http and https URIs.
            var web = (HttpWebRequest)WebRequest.Create(request.RequestUri);
#pragma warning restore SYSLIB0014
            web.Method = request.Method.Method;
            web.Timeout = web.ReadWriteTimeout = (int)Timeout.TotalMilliseconds;
            foreach (var header in request.Headers)
            {
                // Headers are set through the indexer, so a later header with the same name
                // replaces an earlier one.
                web.Headers[header.Key] = header.Value;
            }

            if (request.Content is not null)
            {
                // The whole body is buffered synchronously; this already runs on a thread-pool
                // thread through SendAsync.
                var body = request.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                web.ContentType = request.Content.Headers.ContentType?.ToString();
                // When no length header is set, the byte count is used. Neither ByteArrayContent
                // nor StringContent sets that header.
                web.ContentLength = request.Content.Headers.ContentLength ?? body.Length;
                // The request stream is written and closed before GetResponse is called.
                using var requestStream = web.GetRequestStream();
                requestStream.Write(body, 0, body.Length);
            }

            HttpWebResponse response;
            try
            {
                // GetResponse throws a WebException for error statuses such as 404. The filter
                // below keeps that response as data. Failures that carry no response, such as a
                // timeout or a name lookup failure, propagate to the caller.
                response = (HttpWebResponse)web.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse errorResponse)
            {
                response = errorResponse;
            }

            using (response)
            using (var responseStream = response.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                // The body is copied fully into memory before the response is disposed, so the
                // returned message keeps no connection open.
                responseStream.CopyTo(buffer);
                return new HttpResponseMessage(response.StatusCode, new ByteArrayContent(buffer.ToArray()));
            }
        }

        /// <summary>
        /// There is nothing to release, because every connection object is created and disposed
        /// within Send.
        /// </summary>
        public void Dispose()
        {
        }
    }

    internal sealed class HttpMethod
    {
        /// <summary>
        /// The constructor is private, so these three verbs are the only ones callers can use.
        /// </summary>
        internal static readonly HttpMethod Get = new("GET");
        internal static readonly HttpMethod Post = new("POST");
        internal static readonly HttpMethod Put = new("PUT");

        private HttpMethod(string method) => Method = method;

        internal string Method { get; }
    }

    internal sealed class HttpRequestMessage : System.IDisposable
    {
        internal HttpRequestMessage(HttpMethod method, System.Uri requestUri)
        {
            Method = method;
            RequestUri = requestUri;
        }

        /// <summary>
        /// The URI must be absolute; a relative string makes the Uri constructor throw
        /// UriFormatException.
        /// </summary>
        internal HttpRequestMessage(HttpMethod method, string requestUri)
            : this(method, new System.Uri(requestUri, System.UriKind.Absolute))
        {
        }

        internal HttpMethod Method { get; }
        internal System.Uri RequestUri { get; }
        internal HttpRequestHeaders Headers { get; } = new HttpRequestHeaders();
        internal HttpContent? Content { get; set; }

        /// <summary>
        /// Disposing the request also disposes its content; for StreamContent, that closes the
        /// wrapped stream.
        /// </summary>
        public void Dispose() => Content?.Dispose();
    }

    /// <summary>
    /// Headers are kept as given; the raw Cookie string is one of them.
    /// </summary>
    internal sealed class HttpRequestHeaders : List<KeyValuePair<string, string>>
    {
        /// <summary>
        /// Always returns true. Names and values are not checked, and a duplicate is simply
        /// appended.
        /// </summary>
        internal bool TryAddWithoutValidation(string name, string value)
        {
            Add(new KeyValuePair<string, string>(name, value));
            return true;
        }
    }

    internal sealed class HttpResponseMessage : System.IDisposable
    {
        internal HttpResponseMessage(HttpStatusCode statusCode, HttpContent content)
        {
            StatusCode = statusCode;
            Content = content;
        }

        internal HttpStatusCode StatusCode { get; }
        /// <summary>
        /// Only statuses 200 through 299 count as success.
        /// </summary>
        internal bool IsSuccessStatusCode => (int)StatusCode >= 200 && (int)StatusCode <= 299;
        internal HttpContent Content { get; }

        public void Dispose() => Content.Dispose();
    }

    internal sealed class HttpContentHeaders
    {
        internal MediaTypeHeaderValue? ContentType { get; set; }
        internal long? ContentLength { get; set; }
    }

    internal sealed class MediaTypeHeaderValue
    {
        internal MediaTypeHeaderValue(string mediaType) => MediaType = mediaType;

        internal string MediaType { get; }
        internal string? CharSet { get; set; }

        /// <summary>
        /// For example, "application/json" with charset "utf-8" becomes "application/json;
        /// charset=utf-8".
        /// </summary>
        public override string ToString() => CharSet is null ? MediaType : MediaType + "; charset=" + CharSet;
    }

    internal class ByteArrayContent : HttpContent
    {
        private readonly byte[] _bytes;

        internal ByteArrayContent(byte[] bytes) => _bytes = bytes;

        /// <summary>
        /// Every read returns the same array instance that was passed in.
        /// </summary>
        internal override Task<byte[]> ReadAsByteArrayAsync() => Task.FromResult(_bytes);
    }

    internal sealed class StringContent : ByteArrayContent
    {
        internal StringContent(string content, Encoding encoding, string mediaType)
            : base(encoding.GetBytes(content))
        {
            // The charset comes from encoding.WebName; for example, UTF-8 gives "utf-8".
            Headers.ContentType = new MediaTypeHeaderValue(mediaType) { CharSet = encoding.WebName };
        }
    }

    internal sealed class StreamContent : HttpContent
    {
        private readonly Stream _stream;

        internal StreamContent(Stream stream) => _stream = stream;

        /// <summary>
        /// Copies from the stream's current position to its end. A second read returns only what is
        /// left, if anything.
        /// </summary>
        internal override async Task<byte[]> ReadAsByteArrayAsync()
        {
            using var buffer = new MemoryStream();
            await _stream.CopyToAsync(buffer).ConfigureAwait(false);
            return buffer.ToArray();
        }

        /// <summary>
        /// The content owns the stream it was given and closes it on dispose.
        /// </summary>
        public override void Dispose() => _stream.Dispose();
    }
}
