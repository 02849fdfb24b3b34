/*
 * Fetches web content either as a whole document or together with an HTTP status. ReadTemplate
 * downloads raw bytes and decodes them as UTF-8. ReadWebContent first tries without a proxy and
 * returns at once with the status of any HTTP error response. Otherwise it retries through the
 * default proxy, collecting the error messages of both attempts.
 */
namespace CresusUpdater
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Text;

    public static class WebReader
    {
        /// <summary>
        /// With exitOnError, the default, any failure traces the message and ends the process with
        /// code 1; otherwise it returns null.
        /// </summary>
        public static string ReadTemplate(string url, bool exitOnError = true)
        {
            try
            {
                //  Read the document from our Web site
                using (WebClient client = new WebClient())
                {
                    byte[] data = client.DownloadData(url);
                    // The body is decoded as UTF-8 whatever charset the server declares.
                    return Encoding.UTF8.GetString(data);
                }
            }
            catch (Exception ex)
            {
                if (exitOnError)
                {
                    Trace.WriteLine("Exception: " + ex.Message);
                    Environment.Exit(1);
                }

                return null;
            }
        }

        /// <summary>
        /// Returns null unless a body is read, and statusCode stays ServiceUnavailable unless an
        /// HTTP error response arrives on the direct attempt. If the direct attempt fails with no
        /// response and the proxy attempt then gets a 404, the status stays ServiceUnavailable and
        /// detailedError holds both messages.
        /// </summary>
        public static string ReadWebContent(string uri, out HttpStatusCode statusCode, out string detailedError)
        {
            string webContent = null;
            statusCode        = HttpStatusCode.ServiceUnavailable;
            detailedError     = "";

            try
            {
                var webRequest = WebRequest.Create(uri);
                //  ignores the potential proxy - we just want to determine if a document is there or not
                webRequest.Proxy = null;

                WebResponse serverResponse;

                try
                {
                    serverResponse = webRequest.GetResponse();
                }
                catch (WebException ex)
                {
                    //  This might be a 400, in which case we produce a valid result
                    detailedError += ErrorMessages.WithoutProxy + " " + ex.Message + "\r\n";
                    var httpWebResponse = ex.Response as HttpWebResponse;

                    if (httpWebResponse != null)
                    {
                        // An HTTP error without a proxy means the server answered, so its status
                        // is returned with null content and no proxy retry.
                        statusCode = httpWebResponse.StatusCode;
                        httpWebResponse.Close();

                        return webContent;
                    }

                    //  if there is a problem without proxy, we call the url again through the default proxy
                    webRequest       = WebRequest.Create(uri);
                    webRequest.Proxy = WebRequest.DefaultWebProxy;
                    serverResponse   = webRequest.GetResponse();
                }
                
                using (var stream = serverResponse.GetResponseStream())
                {
                    if (stream != null)
                    {
                        var sr = new StreamReader(stream);
                        webContent = sr.ReadToEnd();

                        sr.Close();
                        serverResponse.Close();

                        statusCode = HttpStatusCode.OK;
                        // Error text from a failed direct attempt is cleared once a body has been
                        // read.
                        detailedError = "";
                    }
                }
            }
            catch (WebException ex)
            {
                // 404, 500, ...
                detailedError += ErrorMessages.WithProxy + " " + ex.Message;
                ex.Response?.Close();
            }

            return webContent;
        }
    }
}
