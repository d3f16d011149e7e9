/*
 * Helpers for the notification side: finding or launching the separate printhubnotify process,
 * hashing messages with SHA-256 so a receiver holding the same userId can check them, and building
 * the dated folder that shared-port uploads are moved into. notificationIsStarted combines
 * GetPidByProcessName and startNotify. encryptMessage and unEncryptMessage are inverses built on
 * sha256 and the TAG separator.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Diagnostics;

namespace sydenor.printhub.notify
{
    public class Utils
    {
        public static string processName = "printhubnotify";
        /// <summary>
        /// Separator between a message and its hash; it cannot occur inside the uppercase hex hash,
        /// so the last occurrence always marks the split.
        /// </summary>
        private static String TAG = " k_";

        /// <summary>
        /// Returns true only if another process with that name is already running. Otherwise it
        /// launches one, passing upload=true when sucess is false, waits 3 seconds, and returns
        /// false whether or not the launch worked.
        /// </summary>
        public static bool notificationIsStarted(string workPath, bool sucess = true) {
            if (GetPidByProcessName(processName) == 0)
            {
                 if(sucess) {
                    startNotify(workPath, processName +".exe", null);
                 } else {
                    startNotify(workPath, processName+".exe", "upload=true");
                 }
                 
                 System.Threading.Thread.Sleep(3 * 1000);
                 return false;

            } else {
                return true;
            }
        }


        /// <summary>
        /// Returns the id of the first matching process other than the current one, so a program
        /// running under that name does not find itself; 0 means none was found.
        /// </summary>
        public static int GetPidByProcessName(String processName)
        {
            Process[] localByName = Process.GetProcessesByName(processName);
            foreach (Process p in localByName)
            {
                if (p.ProcessName == processName && Process.GetCurrentProcess().Id != p.Id)
                {
                    LogHelper.WriteLog("找到进程" + processName + "pid:" + p.Id);
                    return p.Id;
                }
            }

            LogHelper.WriteLog("没有找到进程" + processName);
            return 0;
        }

        public static bool startNotify(String workPath, String exeName, String uploadFlag) {
            bool isStart = false;
            try {
                 // The using block disposes only the Process object after Start, and the launched
                 // program keeps running. Redirecting standard streams requires UseShellExecute to
                 // be false.
                 using (Process notificationProc = new Process())
                    {
                          String path = System.IO.Path.Combine(workPath, exeName);
                          notificationProc.StartInfo.FileName = path;
                          notificationProc.StartInfo.UseShellExecute = false;
                          notificationProc.StartInfo.RedirectStandardInput = true;
                          notificationProc.StartInfo.RedirectStandardOutput = true;
                          notificationProc.StartInfo.RedirectStandardError = true;
                          notificationProc.StartInfo.CreateNoWindow = false;
                          notificationProc.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                          if(uploadFlag != null) {
                            notificationProc.StartInfo.Arguments = uploadFlag;
                            
                          }
                          notificationProc.Start();
                          LogHelper.WriteLog("消息通知程序已启动");
                          isStart = true;
                    }
            } catch (Exception e) {
                    LogHelper.WriteLog("消息通知程序启动失败，" + e.Message + "\n" + e.StackTrace); 
            }      
            // True means Start did not throw; any exception is logged and yields false.
            return isStart;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and returns 64 uppercase hex characters, two per byte.
        /// </summary>
        public static string sha256(string randomString)
        {
            var crypt = new System.Security.Cryptography.SHA256Managed();
            var hash = new System.Text.StringBuilder();
            byte[] crypto = crypt.ComputeHash(System.Text.Encoding.UTF8.GetBytes(randomString));
            foreach (byte theByte in crypto)
            {
                hash.Append(theByte.ToString("X2"));
            }
            return hash.ToString();
        }

        /// <summary>
        /// Leaves the message readable and appends TAG plus sha256(userId + message). Example: "ok"
        /// becomes "ok k_" followed by the 64-character hash.
        /// </summary>
        public static string encryptMessage(string userId, string message)
        {
            string sign = sha256(userId + message);
            return message + TAG + sign;
        }

        public static string unEncryptMessage(string userId, string message)
        {
            // LastIndexOf keeps a TAG inside the message body from being taken as the separator.
            // pos must be above 0, so a message that starts with the separator or lacks it is
            // rejected.
            var pos = message.LastIndexOf(TAG);
            if (pos > 0)
            {
                var sign = message.Substring(pos + TAG.Length);
                var msg = message.Substring(0, pos);
                var realSign = sha256(userId + msg);
                // Both rejection paths return an empty string; a valid message is never empty,
                // because pos > 0 requires text before the separator.
                if (sign == realSign)
                {
                    return msg;
                }
                else
                {
                    LogHelper.WriteLog("非法消息: " + message);
                    return string.Empty;
                }
            }
            else
            {
                LogHelper.WriteLog("非法消息: " + message);
                return string.Empty;
            }

        }

        /// <summary> 
        /// 当天时间进行获取目录，如果没有就进行创建
        ///  例： share/2019/1/20 
        /// </summary> 
        public static String getDocDir(String docRoot)
        {
            // Uses local time with unpadded month and day, so month 3 gives "3", not "03".
            DateTime now = DateTime.Now;
            String dir = string.Format("{0}\\{1}\\{2}\\{3}", docRoot, now.Year, now.Month, now.Day);
            if (!System.IO.Directory.Exists(dir))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(dir);
                    
                }
                catch (Exception e)
                {
                    // A creation failure is only logged and the path is still returned, so the
                    // error surfaces at the caller's next file operation, such as File.Move in
                    // upload.
                    LogHelper.WriteLog("创建目录失败:" + e.Message);
                }
            }
            return dir;
        }


    }
}
