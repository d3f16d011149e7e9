/*
 * Keeps one client session with the print server and the calls that use it. Each of the four login
 * methods asks Router for a server address, has the shared ConnectService return a token and fill
 * joRet with the login reply, and then runs processLoginResult, which stores the error text or the
 * optional job server host. Later calls (UploadJob, PostPrintFile, getJobs, deleteJobs,
 * sendShareMessage, exit) pass strToken as it stands, so a login has to succeed first.
 * connectServer picks a login method from ClientCommon.mode, and getJobs and deleteJobs call it to
 * log in again after a failed request.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

using System.Collections.Specialized;
using System.Windows.Forms;


namespace sydenor.printhub.notify
{
    public class Login
    {
        /// <summary>
        /// Single shared instance, created on first use of Instance.
        /// </summary>
        private static Login _instance;
        /// <summary>
        /// One ConnectService serves every call, so its error text (GetErrorInfo, m_strError)
        /// describes whichever call ran last.
        /// </summary>
        private ConnectService connectService = new ConnectService();
        public static string PREFIX_LOGIN_ERROR = "LOGINERROR_"; //登录过程，如果是token过期，要返回到登录页面.
        private static object lockObj = new object();
        /// <summary>
        /// 10 MB in bytes: 10 × 1024 × 1024 = 10,485,760.
        /// </summary>
        private static int UploadFileMaxSize_DEFAULT = 10 * 1024 * 1024;
        public static Login Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both saw null from each creating one.
                if (_instance == null)
                {
                    lock (lockObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new Login();
                        }
                    }
                }
                return _instance;
            }
        }
        /// <summary>
        /// Token from the last login attempt; it is null or empty when that attempt failed, which
        /// is what processLoginResult tests.
        /// </summary>
        public string strToken { get; private set; }
        /// <summary>
        /// Host for job uploads, taken from JobServerIP in the login reply; when it is empty,
        /// UploadJob and PostPrintFile ask Router for a server instead.
        /// </summary>
        private string jobServerHost = null;
        /// <summary>
        /// Raw login reply, filled by ConnectService through the ref parameter;
        /// getUploadFileMaxSize, getUserId and processLoginResult read it.
        /// </summary>
        public JObject joRet = null;
        /// <summary>
        /// Set by the failure paths below and never cleared on success, so it can still hold text
        /// from an earlier failure.
        /// </summary>
        public string errMsg { get; private set; }

        /// <summary>
        /// 得到字典中文件大小
        /// </summary>
        /// <returns></returns>
        public int getUploadFileMaxSize()
        {
            if (joRet == null)
            {
                return 0; //不做任何限制
            }
            else
            {
                var token = joRet.GetValue("UploadFileMaxSize");
                if (token != null)
                {
                    // The dictionary value is in megabytes: "20" gives 20 × 1024 × 1024 =
                    // 20,971,520 bytes. int.Parse throws on non-numeric text, and in the default
                    // unchecked context a value of 2048 or more wraps the product.
                    int size = int.Parse(token.ToString());
                    return size * 1024 * 1024;
                }
                else
                {
                    return 0;//不做任何限制
                }
            }
        }

        /// <summary>
        /// Returns the "userid" field of the login reply, or an empty string before login or when
        /// the field is absent; TcpClient substitutes its own id when this is empty.
        /// </summary>
        public string getUserId()
        { 
            if (joRet == null)
            {
                return string.Empty;
            }
            else
            {
                var token = joRet.GetValue("userid");
                if (token != null)
                {
                    return token.ToString(); 
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// 设置侦听端口，让服务器连接，进行异步推送消息。
        /// </summary>
        /// <param name="listenPort"></param>
        public void setListenPort(int listenPort) {
            // Only sets two fields on the shared connectService; nothing is sent to the server
            // here.
            connectService.isFromMessage = true;
            connectService.listenPort = listenPort;
        }

        /// <summary>
        /// 用户名密码登录
        /// </summary>
        /// <returns></returns>
        public Boolean UserLogin()
        {
            // Without a stored password this returns false before any network work and leaves
            // errMsg unchanged.
            if (string.IsNullOrEmpty(ClientCommon.password))
            {
                return false;
            }
            
            // Router may probe several servers over HTTP before it answers, so this call can
            // block.
            string serverIP = Router.Instance.getAvaliableServer();
            if (string.IsNullOrEmpty(serverIP))
            {
                errMsg = "The server can't be connected!";
                return false;
            }
            // The stored password goes through ClientCommon.AesDecrypt only at this point, just
            // before it is sent.
            string pwd = ClientCommon.AesDecrypt(ClientCommon.password);
            strToken = connectService.LoginUser(ClientCommon.userName, pwd,
                                                ClientCommon.mac, serverIP, ref joRet);
            return processLoginResult();
        }

        /// <summary>
        /// 终端认证登陆
        /// </summary>
        /// <returns></returns>
        public Boolean MacLogin()
        {
            string serverIP = Router.Instance.getAvaliableServer();
            if (string.IsNullOrEmpty(serverIP))
            {
                errMsg = "The server can't be connected!";
                return false;
            }
            strToken = connectService.AuthByMac(ClientCommon.mac,  serverIP, ref joRet);
            return processLoginResult();
        }

        /// <summary>
        /// IP登陆
        /// </summary>
        /// <returns></returns>
        public Boolean IPLogin()
        {
            string serverIP = Router.Instance.getAvaliableServer();
            if (string.IsNullOrEmpty(serverIP))
            {
                errMsg = "The server can't be connected!";
                return false;
            }
            // Passes ClientCommon.mac just as MacLogin does; only the ConnectService method
            // differs.
            strToken = connectService.AuthByIP(ClientCommon.mac,  serverIP, ref joRet);
            return processLoginResult();
        }

        /// <summary>
        /// Sends the exit call only when both a server address and a token exist; otherwise it does
        /// nothing.
        /// </summary>
        public void exit() { 
            string serverIP = Router.Instance.getAvaliableServer();
            if (string.IsNullOrEmpty(serverIP)) { 
                //没有可用的ip.
            }else if(string.IsNullOrEmpty(strToken)) { 
            }else
            {
                connectService.exit(serverIP, strToken);
            }
        }

        /// <summary>
        /// 域登陆
        /// </summary>
        /// <returns></returns>
        public Boolean DomainLogin()
        {
            string serverIP = Router.Instance.getAvaliableServer();
            if (string.IsNullOrEmpty(serverIP))
            {
                errMsg = "The server can't be connected!";
                return false;
            }
            // Logs the Windows domain and user name that are sent as credentials on the next line.
            LogHelper.WriteLog("域:"+Environment.UserDomainName+",域用户"+Environment.UserName);
            strToken = connectService. AuthByDomainUser(Environment.UserDomainName, Environment.UserName, ClientCommon.mac, serverIP, ref joRet);
            return processLoginResult();

        }

       

        /// <summary>
        /// An empty token means failure: the service error text is copied to errMsg and logged. A
        /// non-empty token means success, and the job server host is updated from the reply.
        /// </summary>
        private Boolean processLoginResult() { 
              if (string.IsNullOrEmpty(strToken))
            {
                errMsg = connectService.GetErrorInfo();
                LogHelper.WriteLog(connectService.GetErrorInfo());
                return false;
            }

            //如果退回文件服务器地址. 
            if (joRet["JobServerIP"] != null)
            {
                // The host is reset to null when JobServerIP is absent, so a host from an earlier
                // login is not reused.
                jobServerHost = joRet["JobServerIP"].ToString();
            }
            else
            {
                jobServerHost = null;
            }
            return true;
        }
        /// <summary>
        /// Returns null on success and the service error text on failure. The no-server case also
        /// returns null and only sets errMsg.
        /// </summary>
        public string UploadJob(string fileName, string strProperties,bool isLocalFile)
        {
            
            string serverIP = string.IsNullOrEmpty(jobServerHost) ? Router.Instance.getAvaliableServer() : jobServerHost;
            if (string.IsNullOrEmpty(serverIP))
            {
                errMsg = "The server can't be connected!";
                return null;
            }
            bool result = connectService.UploadJob(fileName, strToken, strProperties, serverIP, ClientCommon.defaultPrinter, isLocalFile);
            if (result)
            {
                return null;
            }
            else
            {
                return connectService.GetErrorInfo();
            }
            
        }

        /// <summary>
        /// Unlike UploadJob, the no-server case returns errMsg and sets serverFileName to null.
        /// </summary>
        public string PostPrintFile(string filePath, NameValueCollection data, out string serverFileName)
        {
            string serverIP = string.IsNullOrEmpty(jobServerHost) ? Router.Instance.getAvaliableServer() : jobServerHost;
            if (string.IsNullOrEmpty(serverIP))
            {
                errMsg = "The server can't be connected!";
                serverFileName = null;
                return errMsg;
            }
            bool result = connectService.PostPrintFile(serverIP, filePath, strToken, data, out serverFileName);
            if (result)
            {
                return null;
            }
            else
            {
                return connectService.GetErrorInfo();
            }
            
        }

        public void sendShareMessage(string msg)
        { 
            // The outcome is neither returned nor checked; only a missing server is recorded, in
            // errMsg.
            string serverIP = Router.Instance.getAvaliableServer();
            if (string.IsNullOrEmpty(serverIP))
            {
                errMsg = "The server can't be connected!";
                return;
            }
            connectService.sendShareMessage(serverIP, strToken, msg);
        }

        public void jobCompleted(string docName, string docFilePath)
        {
            // Uses the configured ClientCommon.host directly rather than a server chosen by
            // Router.
            connectService.jobCompleted(ClientCommon.host, docName, docFilePath);
        }

        //读取job列表，如果连接有问题，则重连服务器.
        public List<JobInfoModel> getJobs() { 
            // Logs in again and retries once only when the list is null and the service recorded
            // an error; the retry result is returned whether or not it succeeded.
            List<JobInfoModel> list =  connectService.GetJobList(strToken);
            if (list == null && !string.IsNullOrEmpty(connectService.m_strError))//连接不成功.
            {
                if (connectServer())
                {
                   list= connectService.GetJobList(strToken);
                }
            }
            return list;
        }

        //删除job，如果连接有问题，则重连服务器.
        public void deleteJobs(string jobIds)
        {
            // Any false result triggers a new login and a single retry, and the retry result is
            // ignored.
            bool result = connectService.deleteJob(strToken, jobIds);
            if (!result)
            {
                if (connectServer())
                {
                    connectService.deleteJob(strToken, jobIds);
                }
            }
        }

        //连接服务器.
        public bool connectServer()
        {
            LogHelper.WriteLog("开始连接服务器");
            bool result=false;
            // Mode "0" uses user name and password, "1" MAC, "2" IP and "3" the Windows domain
            // user; any other value returns false without logging in.
            switch(ClientCommon.mode)
            {
                case "0":
                    result = UserLogin();
                    break;
                case "1":
                    result = MacLogin();
                    break;
                case "2":
                    result = IPLogin();
                    break;
                case "3":
                    result = DomainLogin();
                    break;
            }
            return result;
        }

       
    }
}
