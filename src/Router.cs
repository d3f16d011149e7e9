/*
 * Chooses the server address the client talks to. The node list is a JSON array that is split
 * across the ServerNodes INI keys and parsed into nodes by init. getAvaliableServer reuses the
 * current node or the last saved node while it still answers and the client IP is unchanged.
 * Otherwise it probes the master and every node on parallel threads and picks one by the node's IP
 * ranges or by response time. serverChanged fetches a fresh node list from a server, and
 * writeNodeServers saves it and calls init again when it differs from the stored list.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace sydenor.printhub.notify
{
    /// <summary>
    /// 寻址路由，查询可用的服务器
    /// </summary>
    public class Router
    {
        /// <summary>
        /// Guards both the creation of the singleton and GetAndSetUpdateFlag.
        /// </summary>
        private static object lockObj = new object();
        private static Router _instance = null;
        public static Router Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (lockObj)
                    {
                        if (_instance == null)
                        {
                            // init runs before the router is stored in _instance, so the published
                            // instance already has its node list loaded.
                            Router router = new Router();
                            router.init();
                            _instance = router;
                        }
                    }
                }
                return _instance;
            }
        }


        /// <summary>
        /// 判断是更改过，如果更改了，则写入，并返回true
        /// </summary>
        /// <param name="servers"></param>
        /// <returns></returns>
        private bool writeNodeServers(string servers)
        {

            string oldStr = readNodeInfo();
            // An empty list from the server ("[]") is stored as an empty value, so it compares
            // equal to having no nodes saved.
            if (servers == "[]") { 
                servers="";
            }
            if (servers != oldStr)
            {
                //有变化
                writeNodeInfo(servers);
                // Clearing the saved server makes the next getAvaliableServer run a fresh search.
                // The nodes are then reloaded on the singleton, not necessarily on this instance.
                ClientCommon.WriteIniData("LastNodeServer", "", ClientCommon.sConfigFile, "Config");//清空最后一次成功的服务器.
                _instance.init();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Longest text written to one INI value. A 1000-character list is stored as ServerNodes
        /// (characters 0–479), ServerNodes0 (480–959) and ServerNodes1 (960–999).
        /// </summary>
        private static readonly int PART_LEN = 480;
        private string readNodeInfo()
        {
            StringBuilder sb = new StringBuilder();
            int i = 0;
            // Concatenates ServerNodes, then ServerNodes0, ServerNodes1 and so on. It stops at an
            // empty value or at a part whose trimmed end is "]".
            string part = ClientCommon.ReadIniData("ServerNodes", "", ClientCommon.sConfigFile, "Config");
            while (!string.IsNullOrEmpty(part))
            {
                sb.Append(part);
                if (part.TrimEnd().EndsWith("]"))
                {
                    break;
                }
                part = ClientCommon.ReadIniData("ServerNodes" + i.ToString(), "", ClientCommon.sConfigFile, "Config");
                i++;
            }

            return sb.ToString();
        }
        private void writeNodeInfo(string serverNodes)
        {

            // Old parts are deleted first so that a shorter new list is not followed by leftover
            // parts of a longer old one.
            removeAllNodes();
            if (serverNodes.Length <= PART_LEN)
            {
                ClientCommon.WriteIniData("ServerNodes", serverNodes, ClientCommon.sConfigFile, "Config");
            }
            else
            {
                int len = serverNodes.Length;
                int index = 0;
                int part = 0;
                string str = serverNodes.Substring(index, PART_LEN);
                ClientCommon.WriteIniData("ServerNodes", str, ClientCommon.sConfigFile, "Config");
                index += PART_LEN;
                //如果不超出主项长度，但超出字段的长度，
                while (index < len)
                {
                    // Each continuation part takes up to PART_LEN characters; the last part takes
                    // whatever remains.
                    str = serverNodes.Substring(index,
                                    (len - index) > PART_LEN ? PART_LEN : (len - index));
                    ClientCommon.WriteIniData("ServerNodes" + part.ToString(),
                        str, ClientCommon.sConfigFile, "Config");
                    index += PART_LEN;
                    part++;

                }
            }
        }
        private void removeAllNodes()
        {

            if (!string.IsNullOrEmpty(ClientCommon.ReadIniData("ServerNodes", "", ClientCommon.sConfigFile,
                "Config")))
            {
                ClientCommon.DeleteIniData( "ServerNodes", ClientCommon.sConfigFile, "Config");
            }
            // Checks ServerNodes0 through ServerNodes98 and deletes each one until the first empty
            // key.
            for (int i = 0; i < 99; i++)
            {
                if (!string.IsNullOrEmpty(ClientCommon.ReadIniData("ServerNodes"
                    + i.ToString(), "", ClientCommon.sConfigFile, "Config")))
                {
                    ClientCommon.DeleteIniData("ServerNodes" + i.ToString(),
                        ClientCommon.sConfigFile, "Config");
                }
                else
                {
                    break;
                }
            }
        }

        private ServerInfo _masterServer;
        /// <summary>
        /// Replaced as a whole by each init; it is an empty array, not null, when no list is
        /// stored.
        /// </summary>
        private ServerInfo[] nodes { get; set; }
        private void init()
        {

            //解析IP表达式.
            string nodeJson = readNodeInfo();
            if (!string.IsNullOrEmpty(nodeJson))
            {
                // JArray.Parse throws on malformed JSON, and entries without "ip" or a numeric
                // "listenport" throw too; none of these errors is caught in init. A missing
                // "protocol" falls back to ParserProtocol.
                JArray coll = JArray.Parse(nodeJson);
                nodes = new ServerInfo[coll.Count];
                for (int i = 0; i < coll.Count; i++)
                {
                    JToken jt = coll[i];
                    ServerInfo node = new ServerInfo();
                    if (jt["protocol"] != null)
                    {
                        node.Protocol = jt["protocol"].ToString();
                    }
                    else
                    {
                        node.Protocol = ParserProtocol();
                    }
                    node.IP = jt["ip"].ToString();
                    node.Port = int.Parse(jt["listenport"].ToString());
                    if (jt["iprange"] != null)
                    {
                        node.setIPRanges(jt["iprange"].ToString());
                    }
                    nodes[i] = node;
                }
            }
            else
            {
                nodes = new ServerInfo[0];
            }
            LogHelper.WriteLog("初始化节点服务器信息,"+nodeJson);
        }
        /// <summary>
        /// 得到主服务器.
        /// </summary>
        /// <returns></returns>
        private ServerInfo MasterServer
        {
            get
            {

                // Parsed from ClientCommon.host on first access and cached. While host is empty it
                // stays null and is tried again on every access.
                if (_masterServer == null)
                {
                     
                    if (string.IsNullOrEmpty(ClientCommon.host))
                    {
                        LogHelper.WriteLog("未配置服务器信息！！！！");
                    }
                    else {

                        _masterServer = ServerInfo.parseInfo(ClientCommon.host);
                        _masterServer.IsMaster = true;
                    }
                }

                return _masterServer;

            }
        }

        /// <summary>
        /// With no current node, the next getAvaliableServer skips its fast path.
        /// </summary>
        public void resetCurrentNode()
        {
            currentNode = null;
        }

        ServerInfo currentNode = null;

        /// <summary>
        /// 获取可用的服务器.
        /// </summary>
        /// <returns></returns>
        public string getAvaliableServer()
        {
            //如果currentNode在线，则直接返回.
            if (currentNode != null && serverIsOnline(currentNode))
            {
                // Fast path: the node returned last time is reused while it still answers the
                // getServerTime probe.
                return currentNode.ToString();
            }

            bool needFind = true;
            string clientIP =IPHelper.getLocalIP(null);
            string lastServerIP = ClientCommon.ReadIniData("LastNodeServer", "", ClientCommon.sConfigFile, "Config");//取上次进入的服务器.
            //1-读取可用的ip
            if (!string.IsNullOrEmpty(lastServerIP))//如果填写了服务器，则尝试这个服务器.
            {
                string lastClientIP = ClientCommon.ReadIniData("LastClientIP", "", ClientCommon.sConfigFile, "Config");
                // A changed local IP forces a new search, because node choice depends on which
                // node's IP range contains the client.
                needFind = (lastClientIP != clientIP);
                if (!needFind)
                { //如果ip没变化

                    ServerInfo lastServer = ServerInfo.parseInfo(lastServerIP);
                    if (!serverIsOnline(lastServer))
                    {
                        needFind = true;
                    }
                    else
                    {
                        //有变化，则重新查找.
                        if (serverChanged(lastServer))
                        {
                            // A changed node list from this server has already cleared
                            // LastNodeServer and reloaded nodes, so the search runs against the
                            // new list.
                            needFind = true;
                        }
                    }

                }

            }
            if (needFind)
            {
                //2-ping各个节点，粗略计算响应时间
                ServerInfo selectedServer = getNodeServer(clientIP);
                //重新写入.
                if (selectedServer != null)
                {
                    // If the search finds nothing, lastServerIP keeps the value read from the INI
                    // file, and that value is returned.
                    lastServerIP = selectedServer.ToString();

                    // The choice is saved when no nodes are configured or when the choice is not
                    // the master. With nodes configured, falling back to the master is not
                    // remembered, so the next call searches again.
                    if (nodes.Length == 0 || (nodes.Length > 0 && (MasterServer == null || !selectedServer.ToString().Equals(MasterServer.ToString()))))
                    {
                        ClientCommon.WriteIniData("LastNodeServer", lastServerIP, ClientCommon.sConfigFile, "Config");
                        ClientCommon.WriteIniData("LastClientIP", clientIP, ClientCommon.sConfigFile, "Config");
                    }
                    
                }
            }

            if (string.IsNullOrEmpty(lastServerIP))
            {
                LogHelper.WriteLog("没有找到可用的服务器。");
            }
            else
            {
                currentNode = ServerInfo.parseInfo(lastServerIP);
                LogHelper.WriteLog("connect to server: " + lastServerIP);
            }
            return lastServerIP;
        }

      
        /// <summary>
        /// Once true, node probes skip serverChanged. It is set when the master answers or when the
        /// first node answers, and no code here sets it back to false.
        /// </summary>
        bool _isUpdateNodeInfo = false;

        
        /// <summary>
        /// 找到所有在线的节点。
        /// 主要是得到所有可以的节点的coompanyHosts列表中的ip范围.
        /// </summary>
        /// <returns></returns>
        private List<ServerInfo> getLivingServers()
        { 
            List<ServerInfo> livingServers = new List<ServerInfo>();
            //检测一下主服务器.
            if (MasterServer != null && serverIsOnline(MasterServer))
            {
                serverChanged(MasterServer);
                _isUpdateNodeInfo = true;//更改标签
            }
            // Kept as a local snapshot because serverChanged can make init replace nodes while the
            // probe threads run.
            ServerInfo[] checkedNodes = nodes; //节点列表有变化时init会替换nodes
            Thread[] threads = new Thread[checkedNodes.Length];
            int i = 0;
            foreach (ServerInfo server in checkedNodes)
            {
                // One thread per node; the Join loop below waits for all of them, so the total
                // wait is roughly that of the slowest probe.
                Thread t = new Thread(nodeIsLiving);
                t.Start(server);
                threads[i++] = t;

            }
            //等待线程完成.
            foreach (Thread t in threads)
            {
                t.Join();

            }
            foreach (ServerInfo server in checkedNodes)
            {
                // IsLiving was written by serverIsOnline on each probe thread.
                if (server.IsLiving)
                {
                    livingServers.Add(server);
                }
            }
            LogHelper.WriteLog("可用节点" + livingServers.Count + "个");
            return livingServers;
        }


        /// <summary>
        /// Returns the previous value and leaves the flag set, so only the first caller ever gets
        /// false. Once the flag is set, the read skips the lock.
        /// </summary>
        private bool GetAndSetUpdateFlag()
        {
            if (!_isUpdateNodeInfo)
            {
                lock (lockObj)
                {
                    bool tmp = _isUpdateNodeInfo;
                    _isUpdateNodeInfo = true;
                    return tmp;
                }

            }
            else
            {
                return true;
            }

        }

        private void nodeIsLiving(object nodeServer)
        {
            ServerInfo server = (ServerInfo)nodeServer;
            if (serverIsOnline(server))
            {
                // Only the first node that answers refreshes the node list, and only when the
                // master did not already do it.
                if (!GetAndSetUpdateFlag())
                {
                    serverChanged(server);
                }
            }
        }

        private ServerInfo getNodeServer(string clientIP)
        {

            // No live node: the master is used if its last probe succeeded. One live node: that
            // node. Several: the first in list order whose ranges contain the client IP, else the
            // lowest ResponseTime. Example: A at 120 ms and B at 40 ms with no matching range
            // gives B.
            ServerInfo selectServer = null;
            //查询可用的服务器.
            List<ServerInfo> livingServers = getLivingServers();
            if (livingServers.Count == 0)//如果没有可用传服务器.
            {
                selectServer = MasterServer != null && MasterServer.IsLiving ? MasterServer : null;
            }
            else if (livingServers.Count == 1)
            {
                selectServer = livingServers[0];
            }
            else
            {
                ServerInfo firstServer = null;
                // A matching range wins immediately. Response times are compared only among nodes
                // before the match, and ties keep the earlier node.
                foreach (ServerInfo server in livingServers)
                {
                    if (server.matched(clientIP))
                    {
                        selectServer = server;
                        break;
                    }
                    if (firstServer == null)
                    {
                        firstServer = server;
                    }
                    else if (firstServer.ResponseTime > server.ResponseTime)
                    {
                        firstServer = server;
                    }
                }
                if (selectServer == null)
                {
                    selectServer = firstServer;
                }

            }
            if (selectServer != null)
            {
                LogHelper.WriteLog("使用可用节点:" + selectServer.ToString());
            }
            else
            { 
                LogHelper.WriteLog("未找到可用节点");
            }
            return selectServer;
        }




        public static long GetTimeStamp()
        {
            // Milliseconds since 1970-01-01 UTC.
            return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalMilliseconds);
        }
        private static bool serverIsOnline(ServerInfo serverInfo)
        {
            // The server counts as online only when getRemoteIP returns a non-empty localIP.
            // ResponseTime includes the time spent on failed requests.
            long t1 = GetTimeStamp();
            serverInfo.IsLiving = !string.IsNullOrEmpty(getRemoteIP(serverInfo));
            serverInfo.ResponseTime = (int)(GetTimeStamp() - t1);
            LogHelper.WriteLog(string.Format("server :{0} online : {1} response time : {2}ms", serverInfo.ToString(), serverInfo.IsLiving, serverInfo.ResponseTime));
            return serverInfo.IsLiving;
        }

       
        public static string getRemoteIP(ServerInfo serverInfo)
        {
            try
            {
                // Code "01" returns the reply's localIP field. Any other code, a parse error, a
                // missing field or a failed request returns an empty string.
                string url = string.Format("{0}/printhub/central/api/getServerTime", serverInfo.ToString());
                string strResponse = HttpHelper.CreateGetHttpResponse(url, 3000);
                JObject json = JObject.Parse(strResponse);
                string code = json["code"].ToString();
                serverInfo.IsLiving = (code == "01");
                if (code == "01")
                {
                    return json["localIP"].ToString();
                   
                }
                else
                {
                    LogHelper.WriteLog("[serverIsOnline]返回出错,错误代码" + code);
                    return "";
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(string.Format("[serverIsOnline]连接服务器{0}失败，错误：{1},{2}", serverInfo.ToString(), ex.Message, ex.StackTrace));
                return "";
            }

        }

        /// <summary>
        /// Shared HttpClient used only by CreateGetHttpResponse; the probes above call HttpHelper
        /// instead.
        /// </summary>
        private static readonly HttpClient client = new HttpClient(new MyHttpClientHandler());


        public static string CreateGetHttpResponse(string url)
        {
            Task<string> response = client.GetStringAsync(url);
            // Blocks the calling thread until the request finishes; a failed request throws here.
            response.Wait();
            return response.Result;
        }

        /// <summary>
        /// 查询服务器的节点列表，如果有变化，则写入并返回true.
        /// </summary>
        /// <param name="server"></param>
        /// <returns></returns>
        public bool serverChanged(ServerInfo server)
        {
            try
            {
                // Code "01" passes the data array to writeNodeServers, which reports whether the
                // stored list changed. Code "91" logs the server's err text. Every other code and
                // any exception return false.
                string url = string.Format("{0}/printhub/central/api/queryCompanyHosts", server.ToString());
                string strResponse = HttpHelper.CreateGetHttpResponse(url);
                JObject json = JObject.Parse(strResponse);
                string code = json["code"].ToString();
                switch (code)
                {
                    case "01":
                        string data = json["data"].ToString();
                        return writeNodeServers(data);
                    case "91":
                        LogHelper.WriteLog("获取服务器列表出错，" + json["err"].ToString());
                        return false;
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog(string.Format("获取服务器{0}列表出错，{1}", server.ToString(), ex.Message));
                return false;
            }
        }

        /// <summary>
        /// 根据配置的服务器地址得到协议.
        /// </summary>
        /// <returns></returns>
        private static string ParserProtocol()
        {
            string protocol = "http";
            // "https" is chosen when the configured ServerIP value contains that text anywhere.
            if (ClientCommon.ReadIniData("ServerIP", "", ClientCommon.sConfigFile, "Config").Contains("https"))
            {
                protocol = "https";
            }
            return protocol;
        }


    }


}
