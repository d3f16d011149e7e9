/*
 * Sends the client's HTTP requests through HttpWebRequest: multipart form posts, with an optional
 * file upload, and GETs that return the body as text. Every request carries a locale-only
 * User-Agent and the current Windows credentials. Before sending, each call sets
 * CheckValidationResult as the process-wide ServicePointManager certificate callback. PostMessage
 * catches all errors and returns null, while HttpUploadFile and CreateGetHttpResponse let
 * exceptions reach the caller.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.IO;

namespace sydenor.printhub.notify
{
    public class HttpHelper
    {
        /// <summary>
        /// Encoding of form text in PostMessage and the default for HttpUploadFile; boundary lines
        /// always use ASCII.
        /// </summary>
        private static readonly Encoding DEFAULTENCODE = Encoding.UTF8;

        public static bool CheckValidationResult(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        public static string HttpUploadFile(string url, string file, NameValueCollection data)
        {
            return HttpUploadFile(url, file, data, DEFAULTENCODE);
        }

        /// <summary>
        /// Builds the body by hand: each field is a boundary line, a Content-Disposition header, a
        /// blank line and the value, and the closing boundary ends in "--". The boundary is the
        /// current tick count in hex, so it differs per call; no Timeout is set, so the
        /// HttpWebRequest default applies.
        /// </summary>
        public static string PostMessage(string url, NameValueCollection data)
        {
            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
            var boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            byte[] boundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] endBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

            var req = (HttpWebRequest)WebRequest.Create(url);
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            req.Method = "POST";
            req.KeepAlive = true;
            req.Credentials = CredentialCache.DefaultCredentials;
            req.UserAgent = getUserAgent();

            try
            {
                using (var rs = req.GetRequestStream())
                {
                    string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";

                    // A null collection still sends a valid body holding only the closing
                    // boundary.
                    if (data != null)
                    {
                        foreach (string key in data.Keys)
                        {
                            rs.Write(boundaryBytes, 0, boundaryBytes.Length);

                            // A key added more than once is written once, its values joined with
                            // commas by NameValueCollection's indexer.
                            string formitem = string.Format(formdataTemplate, key, data[key]);
                            byte[] formitembytes = DEFAULTENCODE.GetBytes(formitem);
                            rs.Write(formitembytes, 0, formitembytes.Length);
                        }

                    }

                    rs.Write(endBytes, 0, endBytes.Length);
                }

                // GetResponse throws on error statuses, so they reach the catch like network
                // failures and give null.
                HttpWebResponse response = (HttpWebResponse)req.GetResponse();

                using (var sr = new StreamReader(response.GetResponseStream()))
                {
                   return sr.ReadToEnd();
                }

            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("post "+ url + ",error "+ ex.Message );
                return null;
            }
        }

        /// <summary>
        /// Same body layout as PostMessage plus an optional uploadfile part after the fields.
        /// Connection and read-write timeouts are both 1800000 ms (30 minutes); nothing is caught
        /// here.
        /// </summary>
        public static string HttpUploadFile(string url, string fileName, NameValueCollection data, Encoding encoding)
        {
            var boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            byte[] boundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] endBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            req.Method = "POST";
            req.KeepAlive = true;
            req.Credentials = CredentialCache.DefaultCredentials;
            req.Timeout = 1800000; //设置超时为30分钟
            req.ReadWriteTimeout = 1800000;
            req.UserAgent = getUserAgent();

            using (var rs = req.GetRequestStream())
            {
                string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";

                if (data != null)
                {
                    foreach (string key in data.Keys)
                    {
                        rs.Write(boundaryBytes, 0, boundaryBytes.Length);

                        string formitem = string.Format(formdataTemplate, key, data[key]);
                        byte[] formitembytes = encoding.GetBytes(formitem);
                        rs.Write(formitembytes, 0, formitembytes.Length);
                    }

                }

                // An empty path or a missing file does not stop the request; only the fields are
                // sent.
                if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
                {
                    string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/x-www-form-urlencoded\r\n\r\n";

                    byte[] buffer = new byte[1024 * 4];
                    int bytesRead = 0;

                    rs.Write(boundaryBytes, 0, boundaryBytes.Length);

                    // Only the file name, without folders, is URL-escaped, e.g. "C:\docs\a b.pdf"
                    // is sent as "a%20b.pdf".
                    string header = string.Format(headerTemplate, "uploadfile", Uri.EscapeDataString(System.IO.Path.GetFileName(fileName)));
                    byte[] headerbytes = encoding.GetBytes(header);

                    rs.Write(headerbytes, 0, headerbytes.Length);

                    using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    {
                        while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            rs.Write(buffer, 0, bytesRead);
                        }
                    }
                }
                rs.Write(endBytes, 0, endBytes.Length);

            }

            HttpWebResponse response = (HttpWebResponse)req.GetResponse();

            using (var sr = new StreamReader(response.GetResponseStream()))
            {
                return sr.ReadToEnd();
            }
        }

        public static string CreateGetHttpResponse(string url)
        {
            return CreateGetHttpResponse(url, 20000);
        }

        /// <summary>
        /// Returns the body decoded as UTF-8; timeOut covers both connect and read, and network
        /// failures or error statuses throw WebException rather than returning null.
        /// </summary>
        public static string CreateGetHttpResponse(string url, int timeOut)
        {
            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);

            HttpWebRequest httpRequest = WebRequest.Create(url) as HttpWebRequest;
            httpRequest.Method = "GET";
            httpRequest.Timeout = timeOut;
            httpRequest.ReadWriteTimeout = timeOut;
            httpRequest.UserAgent = getUserAgent();
            httpRequest.Credentials = CredentialCache.DefaultCredentials;
            httpRequest.KeepAlive = true;

            HttpWebResponse httpResponse = httpRequest.GetResponse() as HttpWebResponse;

            using (Stream responseStream = httpResponse.GetResponseStream())
            {
                StreamReader reader = new StreamReader(responseStream, Encoding.UTF8);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The User-Agent holds only the culture name, e.g. "locale=zh-CN;"; under the invariant
        /// culture it is "locale=;".
        /// </summary>
        public static string getUserAgent()
        {
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
            return "locale=" + ci.Name + ";";
        }
    }

    /// <summary>
    /// HttpClient handler that adds the same locale User-Agent to each request;
    /// TryAddWithoutValidation stores the value without parsing it as product tokens.
    /// </summary>
    class MyHttpClientHandler : HttpClientHandler
    {
        protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            request.Headers.TryAddWithoutValidation("User-Agent", HttpHelper.getUserAgent());
            return base.SendAsync(request, cancellationToken);
        }
    }
}
