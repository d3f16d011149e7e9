using System;
using System.Collections.Generic;
using System.Linq;

namespace sydenor.printhub.notify
{
    public class ServerInfo
    {

        /// <summary>
        /// 协议,http或https.
        /// </summary>
        public string Protocol
        {
            get;
            set;
        }

        public string IP
        {
            get;
            set;
        }

        /// <summary>
        /// 服务器的端口号.
        /// </summary>
        public int Port
        {
            get;
            set;
        }

        /// <summary>
        /// Milliseconds measured by Router.serverIsOnline around its HTTP probe.
        /// </summary>
        public int ResponseTime
        {
            get;
            set;
        }
        public bool IsLiving
        {
            get;
            set;
        }
        public bool IsMaster
        {
            get;
            set;
        }

        /// <summary>
        /// Each entry is {from, to} as zero-padded 12-digit strings; when the list is empty,
        /// matched returns false.
        /// </summary>
        List<string[]> rangeList = new List<string[]>();
        public override string ToString()
        {
            return string.Format("{0}://{1}:{2}", Protocol, IP, Port);
        }
        /// <summary>
        /// 格式是  from1-to1;from2-to2
        /// </summary>
        /// <param name="ipRanges"></param>
        public void setIPRanges(string ipRanges)
        {
            // Calling this again replaces the earlier ranges. Empty segments (for example after a
            // trailing ";") and invalid ranges are logged and skipped, and the valid ones are
            // still kept.
            rangeList.Clear();
            string[] ranges = ipRanges.Split(';');
            foreach (string ipRange in ranges)
            {
                if (string.IsNullOrEmpty(ipRange))
                {
                    LogHelper.WriteLogError("IP Rang为空.");
                }
                else
                {

                    string err;
                    string[] formatedRange = parseIPRange(ipRange, out err);
                    if (string.IsNullOrEmpty(err))
                    {
                        rangeList.Add(formatedRange);

                    }
                    else
                    {
                        LogHelper.WriteLogError("IP Rang:" + ipRange + "解析出错ip出错" + err);
                    }
                }

            }
        }

 

      /// <summary>
        /// 将字符串变成素组.
        /// </summary>
        /// <param name="ipRange"></param>
        /// <param name="err"></param>
        /// <returns></returns>
        private string[] parseIPRange(string ipRange, out string err)
        {
            err = string.Empty;
            // Each octet is either "*" (0–255), "a-b" with 0 ≤ a < b ≤ 255, or a single value.
            // Example: "192.168.1-20.*" gives from "192168001000" and to "192168020255".
            string[] group = ipRange.Split('.');
            if (group.Length != 4)
            {
                err = "非法的ip网段格式:" + ipRange;
                return null;
                
            }
            int[] froms = new int[4];
            int[] tos = new int[4];
            for (int i = 0; i < 4; i++)
            {
                string ipNum = group[i];
                // Any octet that contains a "*" anywhere, such as "1*", counts as the full 0–255
                // range.
                if (ipNum.Contains("*"))//*号
                {
                    froms[i] = 0; tos[i] = 255;
                }
                else if (ipNum.Contains("-"))
                {
                    string[] ipNumRange = ipNum.Trim().Split('-');
                    if (ipNumRange.Length != 2)
                    {
                        err = "非法的ip网段格式:" + ipNum + "，非区间格式";
                        return null;
                    }
                    //from或值不能超过255
                    Int32 value;
                    if (!Int32.TryParse(ipNumRange[0], out value) || value < 0 || value > 255)
                    {
                        err = "非法的ip网段格式:" + ipNum + "，大于255" ;
                        return null;
                    }
                    froms[i] = value;

                    //to@值不能超过255.
                    if (!Int32.TryParse(ipNumRange[1], out value) || value < 0 || value > 255)
                    {
                        err = "非法的ip网段格式:" + ipNum + "，大于255";
                        return null;
                    }
                    tos[i] = value;

                    // Equal bounds such as "5-5" are rejected; a fixed octet has to be written as
                    // a single number.
                    if (froms[i] >= tos[i])
                    {
                        err = "非法的ip网段格式:" + ipNum + ",from大于等于to";
                        return null;
                    }
                }
                else
                {

                    //from或值不能超过255
                    Int32 value;
                    if (!Int32.TryParse(ipNum, out value) || value < 0 || value > 255)
                    {
                        err = "非法的ip网段格式:" +  ipNum; 
                        return null;
                    }
                    froms[i] = value;
                    tos[i] = value;
                }
            }

            string[] formatedIPRange = new string[2];
            formatedIPRange[0] = convertIP(froms);
            formatedIPRange[1] = convertIP(tos);
            return formatedIPRange;
        }


        public bool matched(string ip) {

            // Returns false when no ranges are set or the IP is invalid, and true at the first
            // range that contains it.
            if (rangeList.Count == 0)
            {
                return false;
            }
            string err;
            string formatedIP = formatIP(ip, out err);
            if (!string.IsNullOrEmpty(err))
            {
                LogHelper.WriteLog(err);
                return false;
            }
            foreach (string[] range in rangeList)
            {
                if (inRange(formatedIP, range))
                {
                    return true;
                }
            }

            return false;


        }



        private bool inRange(string formatIp, string[] range) { 
           
            // Both bounds are inclusive. Equal-length digit strings order the same way as the
            // numbers they spell.
            bool result = formatIp.CompareTo(range[0]) >= 0 && formatIp.CompareTo(range[1]) <= 0;
            LogHelper.WriteLog(string.Format("ip:{0} {1} [{2}-{3}]",formatIp,result?"in":"not in",range[0],range[1]));
            return result;

        }

        /// <summary>
        /// 将一个ip地址字符串变成数组.
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="err"></param>
        /// <returns></returns>
        private string formatIP(string ip,out string err)
        {
            if(string.IsNullOrEmpty(ip)){
                err="ip为空";
                return string.Empty;
            }
            err=string.Empty;
               string[] group = ip.Split('.');
            if (group.Length != 4)
            {
                err = "非法的ip:" + ip;
                return string.Empty;
            }
            int[] ipArr = new int[4];
            for(int i=0;i<4;i++){
                 // Int32.Parse throws on a non-numeric octet; that exception is not caught here or
                 // in matched.
                 Int32 value = Int32.Parse(group[i]);
                    if (value < 0 || value > 255)
                    {
                        err = "非法的ip:" +group[i]; 
                        return string.Empty;
                    }
                    ipArr[i]=value;
            
            }
            return convertIP(ipArr);
     
        }

        private string convertIP(int[] ipArr) { 
            // Each octet is padded to three digits: {10, 0, 0, 5} gives "010000000005".
            string strIP="";
            for(int i=0;i<4;i++){
                strIP += string.Format("{0:D3}", ipArr[i]);
            }
            return strIP;
        }

        public int computeScore(string localIP) {
            string[]left = localIP.Split('.');
            string[] right = IP.Split('.');
            int score = 0;
            for (int i = 0; i < left.Length;i++)
            {
                if (left[i]==right[i])
                {
                    score += 10;
                }
                else
                {
                    break;
                }
            }
            return score;
        }

        /// <summary>
        /// 解析一个字符串
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static ServerInfo parseInfo(string str)
        {
            ServerInfo serverInfo = new ServerInfo(); 

            //1-先看是否有http协议
            if (str.StartsWith("http://"))
            {
                serverInfo.Protocol = "http";
                str = str.Substring(7);
            }
            else if (str.StartsWith("https://"))
            {
                serverInfo.Protocol = "https";
                str = str.Substring(8);
            }
            else
            {
                serverInfo.Protocol = "http";
            }
            //2-
            string[] group = str.Split(':');
            serverInfo.IP = group[0];
            Int32 port = 80;//默认是80 
             
            if (group.Length > 1 && !Int32.TryParse(group[1], out port))
            {
                // TryParse sets port to 0 on failure, so 80 has to be restored.
                port = 80;
            }
            serverInfo.Port = port;

            return serverInfo;
        }
    }
}
