/*
 * Wraps the print server's HTTP API for the notify client: silent setup, sign-in by user and
 * password, MAC, IP or domain user, posting job properties and files, fetching a watermark image,
 * listing and deleting jobs, logging out and sending notices. Most methods first normalise the
 * host, either inline or through buildHost, and then ParserHttpsHost. They take the path from a
 * Config-section ini key with a built-in default, call HttpHelper, and treat a JSON "code" of "01"
 * as success. Failure shows as a false, empty or null return, usually with a reason in m_strError,
 * which no call clears on success.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Drawing;
using Newtonsoft.Json;
using sydenor.printhub.notify;

namespace sydenor.printhub.notify
{
    public class ConnectService
    {
        /// <summary>
        /// Last failure text, from the server's "err" field, from SetErrorinfo or from an exception
        /// message; it stays until another failure overwrites it.
        /// </summary>
        public string m_strError { get; private set; }
        /// <summary>
        /// Sent as the isfrommessage query value by LoginUser and the three Auth methods; a bool
        /// concatenates as "True" or "False".
        /// </summary>
        public bool isFromMessage { get; set; }
        /// <summary>
        /// Sent as listenPort by the same four sign-in requests; 0 is sent if it was never set.
        /// </summary>
        public int listenPort { get; set; }

        public ConnectService()
        {
            isFromMessage = false;
        }

        public string GetErrorInfo()
        {
            return m_strError;
        }

        public static bool CheckValidationResult(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return errors == System.Net.Security.SslPolicyErrors.None;
        }
        //静默安装，初始化客户端配置
        public bool InitClientSetting(string strAdminName, string strPwd, string strMac)
        {
            // The endpoint comes from the ClientSetup key, with a built-in default; each value is
            // escaped, so a password "a&b" is sent as "a%26b" and does not split the query.
            string strUrl = ClientCommon.ReadIniData("ClientSetup", @"http://203.0.113.10/printcloud/printservice/clientsetup", ClientCommon.sConfigFile, "Config") + "?adminName=" + Uri.EscapeDataString(strAdminName) + "&adminPwd=" + Uri.EscapeDataString(strPwd) + "&clientMac=" + Uri.EscapeDataString(strMac);

            try
            {
                String strRet = HttpHelper.CreateGetHttpResponse(strUrl);
                if (strRet == null)
                    return false;

                JObject jRet = JObject.Parse(strRet);
                if (jRet == null)
                    return false;

                // A missing "code" throws and is caught below; any code but "01" gets readable
                // text from SetErrorinfo instead of the server's "err" field.
                string strErrorCode = jRet["code"].ToString();
                if (strErrorCode != "01")
                {
                    SetErrorinfo(strErrorCode);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                m_strError = ex.Message;
                return false;
            }
        }

        //登录服务器
        public string LoginUser(string strUserName, string strPwd, string strMac, string strHost, ref JObject joRet)
        {
            if (strHost.IndexOf("http") == -1)
            {
                strHost = "http://" + strHost;
            }
            strHost = ParserHttpsHost(strHost);

            LogHelper.WriteLog("LoginUser strHost:" + strHost);
            string strToken;

            // The password passes through ClientCommon.AesEncrypt2Hex with the UTF-8 bytes of a
            // fixed key string, and the result is escaped like the other query values.
            byte[] keyByte = System.Text.Encoding.UTF8.GetBytes("AES_KEY_16_BYTES");
            strPwd = ClientCommon.AesEncrypt2Hex(strPwd, keyByte);
            string strUrl = strHost + "/printhub/printservice/authbyuserpwd2"
                                    + "?username=" + Uri.EscapeDataString(strUserName)
                                    + "&pwd=" + Uri.EscapeDataString(strPwd)
                                    + "&mac=" + Uri.EscapeDataString(strMac)
                                    + "&isfrommessage=" + isFromMessage
                                    + "&listenPort=" + listenPort;

            LogHelper.WriteLog("Host: " + strHost);
            try
            {
                //发送WEBRequest请求，得到JSON返回值
                string strRet = HttpHelper.CreateGetHttpResponse(strUrl);
                if (strRet == null)
                    return "";

                JObject jRet = JObject.Parse(strRet);
                if (jRet == null)
                    return "";

                // A non-"01" code stores the server's "err" text and returns "", which is this
                // method's failure signal.
                string strErrorCode = jRet["code"].ToString();
                if (strErrorCode != "01")
                {
                    m_strError = jRet["err"].ToString();
                    return "";
                }

                //解析服务器返回值
                strToken = jRet["token"].ToString();
                // joRet is assigned only on success, so after any failure the caller's object is
                // left as it was.
                joRet = jRet;
                return strToken;
            }
            catch (Exception ex)
            {
                // Parse errors, missing "code", "err" or "token" fields and network errors all end
                // here with an empty token.
                LogHelper.WriteLog(ex.StackTrace);
                m_strError = "连接服务器失败：" + ex.Message;
                return "";
            }
        }

        /// <summary>
        /// Copies the rest of source into destination in 4096-byte chunks; a null destination
        /// throws, while an unreadable source or unwritable destination returns without copying.
        /// </summary>
        public void CopyTo(System.IO.Stream source, System.IO.Stream destination)
        {
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }

            if (!source.CanRead && !source.CanWrite)
            {
                return;
            }
            if (!destination.CanRead && !destination.CanWrite)
            {
                return;
            }
            if (!source.CanRead)
            {
                return;
            }
            if (!destination.CanWrite)
            {
                return;
            }
            InternalCopyTo(source, destination, 4096);
        }

        /// <summary>
        /// Loops until Read returns 0 and writes only the count read each time, so stale bytes at
        /// the buffer's end are never written.
        /// </summary>
        private void InternalCopyTo(Stream source, Stream destination, int bufferSize)
        {
            byte[] array = new byte[bufferSize];
            int count;
            while ((count = source.Read(array, 0, array.Length)) != 0)
            {
                destination.Write(array, 0, count);
            }
        }
        /// <summary>
        /// Downloads the image at strWatermarkUrl, which is appended to the normalised host with no
        /// separator added; on failure it returns false with m_strError set and leaves bitMap
        /// untouched.
        /// </summary>
        public bool GetWatermarkFile(string strHost, string strWatermarkUrl, ref Bitmap bitMap)
        {
            if (strHost.IndexOf("http") == -1)
            {
                strHost = "http://" + strHost;
            }
            strHost = ParserHttpsHost(strHost);

            LogHelper.WriteLog("GetWatermarkFile strHost:" + strHost);

            string strUrl = strHost + strWatermarkUrl;

            try
            {
                HttpWebRequest webRep = WebRequest.Create(strUrl) as HttpWebRequest;
                webRep.Timeout = 100000;

                // The response is copied into memory so the bitmap does not depend on the network
                // stream, which closes with the using block; newStream stays undisposed because
                // GDI+ needs a bitmap's source stream kept open.
                MemoryStream newStream = new MemoryStream();

                using (WebResponse _webResponse = webRep.GetResponse())
                {
                    Stream stream = _webResponse.GetResponseStream();
                    CopyTo(stream, newStream);
                }
                // Copying leaves the position at the end, so it is rewound for Bitmap to read from
                // byte 0; an empty or non-image stream makes the constructor throw, and the catch
                // returns false.
                newStream.Position = 0;

                bitMap = new Bitmap(newStream);

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(ex.StackTrace);
                m_strError = "连接服务器失败：" + ex.Message;
                return false;
            }

        }
        //投递作业附加属性到服务器
        public bool PostMesg(string strToken, string strProperties, string strHost, string defPrinterId)
        {
            try
            {
                if (strHost.IndexOf("http") == -1)
                {
                    strHost = "http://" + strHost;
                }
                //在http和ip之间加上https前缀
                strHost = ParserHttpsHost(strHost);

                LogHelper.WriteLog("PostMesg strHost:" + strHost);
                // Sends the token, job properties and default printer id as multipart form fields
                // to the PortPostMesg path, with no file part.
                NameValueCollection nvUpload = new NameValueCollection();
                nvUpload.Add("token", strToken);
                nvUpload.Add("printProperties", strProperties);
                nvUpload.Add("defPrinterId", defPrinterId);
                string strUrl = strHost + ClientCommon.ReadIniData("PortPostMesg", "/printhub/printservice/fileupload", ClientCommon.sConfigFile, "Config");

                string strJson = HttpHelper.PostMessage(strUrl, nvUpload);

                // PostMessage logs any failure, error statuses included, and returns null.
                if (strJson == null)
                {
                    return false;
                }

                JObject jRet = JObject.Parse(strJson);

                string strErrorCode = jRet["code"].ToString();
                if (strErrorCode != "01")
                {
                    m_strError = jRet["err"].ToString();
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(ex.StackTrace);
                m_strError = "连接服务器失败：" + ex.Message;
                return false;
            }
        }

        //上传作业附件
        public bool UploadJob(string fileName, string strToken, string strProperties, string strHost, string defPrinterId, bool isLocalFile)
        {
            try
            {
                if (strHost.IndexOf("http") == -1)
                {
                    strHost = "http://" + strHost;
                }
                //在http和ip之间加上https前缀
                strHost = ParserHttpsHost(strHost);


                LogHelper.WriteLog("UploadJob strHost:" + strHost);
                string strUrl = strHost + ClientCommon.ReadIniData("PortPostFile", "/printhub/printservice/fileupload", ClientCommon.sConfigFile, "Config");
                NameValueCollection nvUpload = new NameValueCollection();
                nvUpload.Add("token", strToken);
                nvUpload.Add("printProperties", strProperties);
                nvUpload.Add("defPrinterId", defPrinterId);

                string strRet;
                // A local file is streamed as the uploadfile part; otherwise only its escaped name
                // goes in docFileName, e.g. "my doc.pdf" as "my%20doc.pdf", and no file bytes are
                // sent.
                if (isLocalFile)
                {
                    strRet = HttpHelper.HttpUploadFile(strUrl, fileName, nvUpload);
                }
                else
                {
                    nvUpload.Add("docFileName", Uri.EscapeDataString(fileName));
                    strRet = HttpHelper.PostMessage(strUrl, nvUpload);
                }
                // HttpUploadFile throws its own failures and PostMessage returns null; parsing
                // null throws too, so both cases reach the catch and return false.
                JObject jRet = JObject.Parse(strRet);
                string strErrorCode = jRet["code"].ToString();
                if (strErrorCode != "01")
                {
                    m_strError = jRet["err"].ToString();
                    return false;
                }

                // On success the server's jobId overwrites the JobId key in the config file; a
                // "01" reply without jobId throws into the catch and returns false.
                ClientCommon.WriteIniData("JobId", jRet["jobId"].ToString(), ClientCommon.sConfigFile, "Config");

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(ex.Message);
                m_strError = ex.Message;

                return false;
            }
        }

        //上传新作业
        public bool PostPrintFile(string strHost, string file, string strToken, NameValueCollection data, out string serverNameKey)
        {
            try
            {
                if (strHost.IndexOf("http") == -1)
                {
                    strHost = "http://" + strHost;
                }
                //在http和ip之间加上https前缀
                strHost = ParserHttpsHost(strHost);


                LogHelper.WriteLog("PostPrintFile strHost:" + strHost);
                // The token is added to the caller's own collection; reusing that collection adds
                // a second value, which NameValueCollection joins with a comma when read.
                data.Add("token", strToken);
                string strRet = HttpHelper.HttpUploadFile(strHost + ClientCommon.ReadIniData("postPrintFile", "/printhub/printservice/postPrintFile", ClientCommon.sConfigFile, "Config"), file, data);

                JObject jRet = JObject.Parse(strRet);
                string strErrorCode = jRet["code"].ToString();
                if (strErrorCode != "01")
                {
                    m_strError = jRet["err"].ToString();
                    serverNameKey = null;
                    return false;
                }
                // serverNameKey is set on every path: the server's value on success, null
                // otherwise.
                serverNameKey = jRet["serverNameKey"].ToString();
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(ex.Message);
                m_strError = ex.Message;
                serverNameKey = null;

                return false;
            }
        }
        //验证mac
        public string AuthByMac(string strMac, string strHost, ref JObject joRet)
        {
            if (strHost.IndexOf("http") == -1)
            {
                strHost = "http://" + strHost;
            }
            //在http和ip之间加上https前缀
            strHost = ParserHttpsHost(strHost);

            LogHelper.WriteLog("AuthByMac strHost:" + strHost);
            // Signs in by MAC from the PortAuthByMac path; success fills joRet and returns its
            // "token" field.
            string strUrl = strHost + ClientCommon.ReadIniData("PortAuthByMac", "/printhub/printservice/authByMac", ClientCommon.sConfigFile, "Config")
                                    + "?mac=" + strMac 
                                    + "&isfrommessage=" + isFromMessage
                                    + "&listenPort=" + listenPort;

            try
            {
                String strRet = HttpHelper.CreateGetHttpResponse(strUrl);
                if (strRet == null)
                    return "";

                JObject jRet = JObject.Parse(strRet);
                if (jRet == null)
                    return "";

                string strErrorCode = jRet["code"].ToString();
                if (strErrorCode != "01")
                {
                    m_strError = jRet["err"].ToString();
                    return "";
                }

                joRet = jRet;
                return jRet["token"].ToString();
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(ex.Message);
                m_strError = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// Same flow as AuthByMac against the PortAuthByIP path; the query carries only the MAC,
        /// the message flag and the port.
        /// </summary>
        public string AuthByIP(string strMac, string strHost, ref JObject joRet)
        {
            if (strHost.IndexOf("http") == -1)
            {
                strHost = "http://" + strHost;
            }
            //在http和ip之间加上https前缀
            strHost = ParserHttpsHost(strHost);

            LogHelper.WriteLog("AuthByIP strHost:" + strHost);
            string strUrl = strHost + ClientCommon.ReadIniData("PortAuthByIP", "/printhub/printservice/authByIP", ClientCommon.sConfigFile, "Config")
                                    + "?mac=" + strMac 
                                    + "&isfrommessage=" + isFromMessage
                                    + "&listenPort=" + listenPort;

            try
            {
                String strRet = HttpHelper.CreateGetHttpResponse(strUrl);
                if (strRet == null)
                    return "";

                JObject jRet = JObject.Parse(strRet);
                if (jRet == null)
                    return "";

                string strErrorCode = jRet["code"].ToString();
                if (strErrorCode != "01")
                {
                    m_strError = jRet["err"].ToString();
                    return "";
                }

                joRet = jRet;
                return jRet["token"].ToString();
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(ex.Message);
                m_strError = ex.Message;
                return "";
            }
        }
        //验证windows域账号
        public string AuthByDomainUser(string strDomain, string strDomainUser, string strMac, string strHost, ref JObject joRet)
        {
             LogHelper.WriteLog("AuthByDomainUser strHost:" + strHost);
            if (strHost.IndexOf("http") == -1)
            {
                strHost = "http://" + strHost;
            }
            //在http和ip之间加上https前缀
            strHost = ParserHttpsHost(strHost);

            LogHelper.WriteLog("AuthByDomainUser strHost:" + strHost);
            string strToken;
            string strUrl = strHost + ClientCommon.ReadIniData("PortAuthByDomainUser", "/printhub/printservice/authByDomainUser", ClientCommon.sConfigFile, "Config") 
                                    + "?domain=" + Uri.EscapeDataString(strDomain)
                                    + "&domainUser=" + Uri.EscapeDataString(strDomainUser)
                                    + "&mac=" + strMac 
                                    + "&isfrommessage=" + isFromMessage
                                    + "&listenPort=" + listenPort;

            try
            {
                //发送WEBRequest请求，得到JSON返回值
                string strRet = HttpHelper.CreateGetHttpResponse(strUrl);
                if (strRet == null)
                    return "";

                JObject jRet = JObject.Parse(strRet);
                if (jRet == null)
                    return "";

                string strErrorCode = jRet["code"].ToString();
                if (strErrorCode != "01")
                {
                    m_strError = jRet["err"].ToString();
                    return "";
                }

                //解析服务器返回值
                joRet = jRet;
                strToken = jRet["token"].ToString();
                return strToken;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(ex.Message);
                m_strError = ex.Message;
                return "";
            }
        }
        //退出登录
        public void exit(string host, string token)
        {
            try
            {
                // Logs out by sending the token in a GET; the reply is only logged, and any
                // failure is logged and swallowed.
                string strExitUrl = buildHost(host) + ClientCommon.ReadIniData("ClientExit", "/printhub/printservice/messageClientExit", ClientCommon.sConfigFile, "Config") + "?token=" + token;
                var jRet = HttpHelper.CreateGetHttpResponse(strExitUrl);

                LogHelper.WriteLog("退出," + jRet);
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Failures are only logged, and there is no try: malformed JSON or a missing "code" or
        /// "err" throws to the caller, while a failed request comes back null and returns quietly.
        /// </summary>
        public void sendShareMessage(string host, string token,string message)
        {
            NameValueCollection data = new NameValueCollection();
            data.Add("token", token);
            data.Add("message", message);
            string strUrl = buildHost(host) + ClientCommon.ReadIniData("SendShareMessage", "/printhub/printservice/sendShareMessage", ClientCommon.sConfigFile, "Config");
            string strJson = HttpHelper.PostMessage(strUrl, data);
            if (strJson == null)
            {
                return;
            }

            JObject jRet = JObject.Parse(strJson);

            string strErrorCode = jRet["code"].ToString();
            if (strErrorCode != "01")
            {
                m_strError = jRet["err"].ToString();
                LogHelper.WriteLog(m_strError);
            }
        }

        //上传完成后通知服务器
        public void jobCompleted(string host, string docName, string docFilePath)
        {
            // Sends the document name and path with no token; error handling matches
            // sendShareMessage.
            NameValueCollection data = new NameValueCollection();
            data.Add("docName", docName);
            data.Add("docFilePath", docFilePath);
            string strUrl = buildHost(host) + ClientCommon.ReadIniData("JobCompleted", "/printhub/printservice/jobCompleted", ClientCommon.sConfigFile, "Config");
            string strJson = HttpHelper.PostMessage(strUrl, data);
            if (strJson == null)
            {
                return;
            }

            JObject jRet = JObject.Parse(strJson);

            string strErrorCode = jRet["code"].ToString();
            if (strErrorCode != "01")
            {
                m_strError = jRet["err"].ToString();
                LogHelper.WriteLog(m_strError);
            }
        }

        public static string buildHost(string host)
        {
            if (host.IndexOf("http") == -1)
            {
                host = "http://" + host;
            }
            //在http和ip之间加上https前缀
            host = ParserHttpsHost(host);
            LogHelper.WriteLog("buildHost host:" + host);
            return host;
        }

        public List<JobInfoModel> GetJobList(string token)
        {
            // Lists jobs from whatever server Router reports as available, not from a given host;
            // no server means null plus an English error text.
            string strAvaliableServer = Router.Instance.getAvaliableServer();
            if (string.IsNullOrEmpty(strAvaliableServer))
            {
                m_strError = "The server can't be connected!";
                return null;
            }

            try
            {
                string url = buildHost(strAvaliableServer) + ClientCommon.ReadIniData("GetJobList", "/printhub/printservice/getJobList", ClientCommon.sConfigFile, "Config") + "?token=" + token;
                string strRet = HttpHelper.CreateGetHttpResponse(url);

                JObject jRet = JObject.Parse(strRet);
                string strErrorCode = jRet["code"].ToString();
                // Only "01" and "91" are handled; any other code leaves the switch and returns
                // null without setting m_strError.
                switch (strErrorCode)
                {
                    case "01":
                        // Each job is a flat string dictionary; if any key read below is missing,
                        // KeyNotFoundException reaches the catch and the method returns null with
                        // a connection-failure message.
                        List<Dictionary<string, string>> list = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(jRet["joblist"].ToString());
                        List<JobInfoModel> result = new List<JobInfoModel>();
                        foreach (Dictionary<string, string> dic in list)
                        {
                            //时间格式转换
                            long lTime;
                            // submittime is milliseconds since the Unix epoch in UTC, shown in
                            // local time: 1500 is 1.5 seconds after the epoch, and an unparsable
                            // value leaves 0, which is the epoch itself.
                            long.TryParse(dic["submittime"], out lTime);
                            System.DateTime startTime = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
                            System.DateTime dtTime = startTime.AddMilliseconds(lTime).ToLocalTime();
                            //页码
                            int pageCount;
                            // An unparsable page count becomes 0.
                            int.TryParse(dic["pagecount"], out pageCount);
                            string simpleDuplexType = "单面";
                            // Only "OneSided" gives single-sided (单面); any other value, empty
                            // included, shows as double-sided (双面).
                            if (dic["duplex"] != "OneSided")
                            {
                                simpleDuplexType = "双面";
                            }
                            string colorType = "黑白";
                            // Likewise only "Grayscale" gives black-and-white (黑白); every other
                            // value shows as colour (彩色).
                            if (dic["color"] != "Grayscale")
                            {
                                colorType = "彩色";
                            }

                            JobInfoModel model = new JobInfoModel { Id = dic["id"], Name = dic["name"], CreateTime = dtTime, ColorType = colorType, SimpleDuplexType = simpleDuplexType, PageCount = pageCount, PageSize = dic["pagesize"] };
                            result.Add(model);
                        }
                        return result;
                    case "91":
                        m_strError = jRet["err"].ToString();
                        return null;
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(ex.Message);
                m_strError = "连接服务器失败：" + ex.Message;
            }
            return null;
        }

        //删除打印作业
        public bool deleteJob(string token, string jobIds)
        {
            string strAvaliableServer = Router.Instance.getAvaliableServer();
            if (string.IsNullOrEmpty(strAvaliableServer))
            {
                m_strError = "The server can't be connected!";
                return false;
            }

            try
            {
                // jobIds is appended to the query as given, without escaping.
                string strUrl = buildHost(strAvaliableServer) + ClientCommon.ReadIniData("DeleteJob", "/printhub/api/sdk/deleteJob", ClientCommon.sConfigFile, "Config") + "?token=" + token + "&jobs=" + jobIds;
                String strRet = HttpHelper.CreateGetHttpResponse(strUrl);

                LogHelper.WriteLog("删除作业：" + strRet);

                JObject jRet = JObject.Parse(strRet);
                string strErrorCode = jRet["code"].ToString();
                // Only "01" returns true; "91", other codes and exceptions return false, and only
                // the no-server case sets m_strError.
                switch (strErrorCode)
                {
                    case "01":
                        return true;
                    case "91":
                        return false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(ex.Message);
            }
            return false;
        }

        //SetErrorinfo用于解析服务器端返回的错误代码，并转换为可读取的错误信息文字
        private void SetErrorinfo(string strErrCode)
        {
            // Maps "500", "404", "413" and "91"/"92" to server error, wrong server address, print
            // file too large and wrong user name or password; any other code gets the "500" text.
            if (strErrCode == "500")
            {
                m_strError = "服务器发生错误，请联系管理员";
            }
            else if (strErrCode == "404")
            {
                m_strError = "服务器地址配置错误，请联系管理员重新配置地址";
            }
            else if (strErrCode == "413")
            {
                m_strError = "打印文件过大，请联系管理员";
            }
            else if (strErrCode == "92" || strErrCode == "91")
            {
                m_strError = "用户名或密码错误";
            }
            else
            {
                m_strError = "服务器发生错误，请联系管理员";
            }
        }

        /// <summary>
        /// 判断在配置文件中的协议是否为https，然后将字段中带有https字段的仍修改为http，然后加上https字段
        /// </summary>
        /// <param name="strHost"></param>
        /// <returns></returns>
        private static string ParserHttpsHost(string strHost)
        {
            // The ServerIP config value decides https, not the host passed in; without "https"
            // there, the host is returned unchanged, even an https one.
            if (ClientCommon.ReadIniData("ServerIP", "", ClientCommon.sConfigFile, "Config").Contains("https"))
            {
                if (!strHost.Contains("https") && strHost.Contains("http"))
                {
                    strHost = strHost.Substring(7);
                }
                if (strHost.Contains("https"))
                {
                    strHost = strHost.Substring(8);
                }
                strHost = "https://" + strHost;
            }
            return strHost;
        }

    }
}
