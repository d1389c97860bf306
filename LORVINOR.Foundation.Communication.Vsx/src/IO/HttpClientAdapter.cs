/*
 * Performs single HTTP exchanges with HttpWebRequest and returns the response body as a string.
 * Read(string) sends a GET to the given URL using the current user's default credentials. Write
 * sends a byte body with a chosen method, which is POST by default. Each call builds its own
 * request and disposes the response, so these methods keep no state between calls.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace LORVINOR.Foundation.Communication.Vsx.IO
{
  class HttpClientAdapter : StreamAdapter, IVsxStreamResource
  {
    public HttpClientAdapter()
    {
    }

    public int InfiniteTimeout => throw new NotImplementedException();

    public int ReadTimeout { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public int WriteTimeout { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

    public bool Connected => throw new NotImplementedException();

    public bool DataAvailable => throw new NotImplementedException();

    public void Connect()
    {
      throw new NotImplementedException();
    }

    public void DiscardInBuffer()
    {
      throw new NotImplementedException();
    }

    public bool Disconnect()
    {
      throw new NotImplementedException();
    }

    public int Read(byte[] buffer, int offset, int count)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// readCommand is used directly as the URL. WebRequest.Create throws UriFormatException if it
    /// is not a valid URI. GetResponse throws WebException on a timeout or an HTTP error status.
    /// </summary>
    public string Read(string readCommand)
    {
      HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(readCommand);
      httpWebRequest.MaximumAutomaticRedirections = 4;
      // MaximumResponseHeadersLength is measured in kilobytes, so response headers larger than 4
      // KB make the call fail.
      httpWebRequest.MaximumResponseHeadersLength = 4;
      httpWebRequest.Method = WebRequestMethods.Http.Get;
      httpWebRequest.Credentials = CredentialCache.DefaultCredentials;
      // Timeout is in milliseconds, so GetResponse waits at most one second.
      httpWebRequest.Timeout = 1000;

      using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
      {
        using (Stream stream = httpWebResponse.GetResponseStream())
        {
          // The body is decoded as UTF-8 unless a byte order mark says otherwise. Disposing the
          // reader also closes the response stream.
          using (StreamReader streamReader = new StreamReader(stream, Encoding.UTF8))
          {
            return streamReader.ReadToEnd();
          }
        }
      }
    }

    public void Write(byte[] buffer, int offset, int count)
    {
      throw new NotImplementedException();
    }

    public string Write(string uri, byte[] data, string method = WebRequestMethods.Http.Post)
    {
      HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
      // ContentLength must be set before GetRequestStream is called. A null data throws
      // NullReferenceException here.
      httpWebRequest.ContentLength = data.Length;
      httpWebRequest.ContentType = "text/html";
      httpWebRequest.Method = method;
      httpWebRequest.Timeout = 1000;
      // The request stream has to be closed before GetResponse, which then sends the request and
      // waits up to the one-second timeout.
      using (Stream requestStream = httpWebRequest.GetRequestStream())
      {
        requestStream.Write(data, 0, data.Length);

      }
      using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
      {
        using (Stream stream = httpWebResponse.GetResponseStream())
        {
          // Without an explicit encoding, StreamReader defaults to UTF-8 and still honours a byte
          // order mark.
          using (StreamReader streamReader = new StreamReader(stream))
          {
            return streamReader.ReadToEnd();
          }
        }
      }
    }
  }
}
