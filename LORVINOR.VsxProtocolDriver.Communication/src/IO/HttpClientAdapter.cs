/*
 * Wraps HTTP requests behind the stream-resource interface, but only the string-based Read and
 * Write do any work. Read sends a GET to the given URI and returns the response body as text.
 * Write sends a byte payload with a chosen HTTP method and returns the response body. Every other
 * member, including timeouts, connection state, Connect, Disconnect and the byte-level read and
 * write, throws NotSupportedException, so callers must use only the two string overloads. Each
 * call builds and disposes its own request and response, so nothing is kept between calls.
 */
namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    internal class HttpClientAdapter : StreamAdapter, IVsxStreamResource
    {
        public HttpClientAdapter()
        {
        }

        public int InfiniteTimeout { get => throw new NotSupportedException(); }

        public int ReadTimeout { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public int WriteTimeout { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public bool Connected { get => throw new NotSupportedException(); }

        public bool DataAvailable { get => throw new NotSupportedException(); }

        public void Connect()
        {
            throw new NotSupportedException();
        }

        public void DiscardInBuffer()
        {
            throw new NotSupportedException();
        }

        public bool Disconnect()
        {
            throw new NotSupportedException();
        }

        public Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cts)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The readCommand string is used directly as the request URI, and the body is always
        /// decoded as UTF-8 whatever charset the server declares. GetResponse throws WebException
        /// on timeout or on an error status, and that exception reaches the caller.
        /// </summary>
        public string Read(string readCommand)
        {
            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(readCommand);

            request.MaximumAutomaticRedirections = 4;
            // This limit is measured in kilobytes, so 4 allows up to 4 KB of response headers.
            request.MaximumResponseHeadersLength = 4;
            request.Method = "GET";
            request.Credentials = System.Net.CredentialCache.DefaultCredentials;
            // Timeout is in milliseconds, so GetResponse gives up after one second.
            request.Timeout = 1000;

            using (System.Net.HttpWebResponse result = (System.Net.HttpWebResponse)request.GetResponse())
            {
                using (System.IO.Stream stream_receiver = result.GetResponseStream())
                {
                    using (System.IO.StreamReader readStream = new System.IO.StreamReader(stream_receiver, System.Text.Encoding.UTF8))
                    {
                        return readStream.ReadToEnd();
                    }
                }
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Unlike Read, the response here is decoded by StreamReader's default handling, which is
        /// UTF-8 unless a byte order mark says otherwise. The method string is passed through as
        /// given, and the content type stays text/html whatever the payload is.
        /// </summary>
        public string Write(string uri, byte[] data, string method = "POST")
        {
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);

            // ContentLength has to be set before GetRequestStream is called and must match the
            // number of bytes written below.
            req.ContentLength = data.Length;
            req.ContentType = "text/html";
            req.Method = method;
            req.Timeout = 1000;

            // Send the data.
            using (var stream = req.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            // Get the response.
            using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
            {
                using (System.IO.Stream stream = resp.GetResponseStream())
                {
                    using (System.IO.StreamReader rdr = new System.IO.StreamReader(stream))
                    {
                        return rdr.ReadToEnd();
                    }
                }
            }
        }
    }
}
