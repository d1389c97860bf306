using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO
{
    /// <summary>
    /// Provides an HTTP client adapter that implements the IVsxStreamResource interface for reading from and writing to
    /// HTTP endpoints.
    /// </summary>
    /// <remarks>This class offers a simplified API for performing HTTP GET and POST operations as if they
    /// were stream I/O. Some stream properties and methods specific to persistent connections are not supported
    /// and will throw NotSupportedException. Thread safety is not guaranteed; external synchronization is
    /// recommended if use from multiple threads is required.</remarks>
    internal class HttpClientAdapter : StreamAdapter, IVsxStreamResource
    {
        /// <summary>
        /// Initializes a new instance of the HttpClientAdapter class.
        /// </summary>
        public HttpClientAdapter()
        {
        }

        /// <summary>
        /// Gets the timeout value, in milliseconds, that represents an infinite wait time. Not supported.
        /// </summary>
        public int InfiniteTimeout => throw new NotSupportedException();

        /// <summary>
        /// Gets or sets the timeout value, in milliseconds, that determines how long the Client function waits for data to be sent from the
        /// VSX device. Not supported.
        /// </summary>
        public int ReadTimeout
        {
            // Both accessors throw. Requests instead use the fixed 1000 ms timeout that Read and
            // Write set themselves.
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Gets or sets the timeout value, in milliseconds, that determines how long the Client function waits for data to be sent to the
        /// VSX device. Not supported.
        /// </summary>
        public int WriteTimeout
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Gets a value indicating whether the client is currently connected to a remote host. Not supported.
        /// </summary>
        public bool Connected => throw new NotSupportedException();

        /// <summary>
        /// Gets a value indicating whether data is available for reading. Not supported.
        /// </summary>
        public bool DataAvailable => throw new NotSupportedException();

        /// <summary>
        /// Connects to a specified network endpoint or resource. Not supported.
        /// </summary>
        public void Connect() => throw new NotSupportedException();

        /// <summary>
        /// Discards any data currently in the input buffer. Not supported.
        /// </summary>
        public void DiscardInBuffer() => throw new NotSupportedException();

        /// <summary>
        /// Disconnects the current connection and releases associated resources. Not supported.
        /// </summary>
        /// <returns>true if the disconnection was successful; otherwise, false.</returns>
        public bool Disconnect() => throw new NotSupportedException();

        /// <summary>
        /// Asynchronous reading of a byte sequence. Not supported.
        /// </summary>
        /// <param name="buffer">A byte array used to store the read data.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data.</param>
        /// <param name="count">The number of bytes to read.</param>
        /// <param name="cts">A cancellation token that can be used to cancel the read operation.</param>
        /// <returns>A faulted task.</returns>
        public Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cts)
        {
            // Returned as a faulted task rather than thrown, so the exception surfaces when the
            // caller awaits, not at the call itself.
            return Task.FromException<int>(new NotSupportedException());
        }

        /// <summary>
        /// Sends an HTTP GET request to the specified URI and retrieves the response as a string.
        /// </summary>
        /// <param name="readCommand">The request URI that is sent to the camera.</param>
        /// <returns>A string containing the data returned by the camera in response to the request.</returns>
        public string Read(string readCommand)
        {
            // The cast requires an http or https URI. Other schemes make WebRequest.Create return
            // a different request type, and the cast throws InvalidCastException. A malformed
            // string throws UriFormatException.
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(readCommand);
            webRequest.MaximumAutomaticRedirections = 4;
            // This limit is counted in kilobytes, so response headers up to 4 KB are accepted.
            // Larger headers make GetResponse fail.
            webRequest.MaximumResponseHeadersLength = 4;
            webRequest.Method = "GET";
            // Authenticates as the user the process runs under.
            webRequest.Credentials = CredentialCache.DefaultCredentials;
            // The wait is 1000 ms, i.e. one second. If no response arrives in that time,
            // GetResponse throws WebException instead of blocking.
            webRequest.Timeout = 1000;

            // A 4xx or 5xx status makes GetResponse throw WebException, so this method only ever
            // returns bodies of successful responses.
            using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
            using (Stream stream = webResponse.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
            {
                // The whole body is buffered in memory and decoded as UTF-8, whatever charset the
                // response declares.
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Writes a sequence of bytes. Not supported.
        /// </summary>
        /// <param name="buffer">An array of bytes containing the data to write.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin writing.</param>
        /// <param name="count">The number of bytes to write.</param>
        public void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// Sends data to the specified web request URI using the given byte array and configuration.
        /// </summary>
        /// <param name="uri">The URI to which the data will be uploaded.</param>
        /// <param name="data">The byte array containing the data to send in the request body.</param>
        /// <param name="method">Http method (e.g. "POST", "PUT")</param>
        /// <returns>A string containing the response returned by the server after the data is uploaded.</returns>
        public string Write(string uri, byte[] data, string method = "POST")
        {
            // preapre web request...
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri);
            // Must be set before GetRequestStream and must equal the number of bytes written
            // below. A null data throws here, before any request is sent.
            webRequest.ContentLength = data.Length;
            // Sent with this fixed content type for every method and payload.
            webRequest.ContentType = "text/html";
            webRequest.Method = method;
            // The one-second limit covers obtaining the request stream as well as GetResponse.
            webRequest.Timeout = 1000;

            // write data to web stream...
            using (Stream stream = webRequest.GetRequestStream())
            {
                // The using block closes the request stream, which has to happen before
                // GetResponse is called.
                stream.Write(data, 0, data.Length);
            }

            // get the response...
            using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
            using (Stream stream = webResponse.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream))
            {
                // Without an explicit encoding the reader decodes UTF-8, switching only if the
                // body starts with a byte order mark.
                return reader.ReadToEnd();
            }
        }
    }
}
