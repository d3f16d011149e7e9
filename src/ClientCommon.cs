/*
 * Holds the client's shared settings: paths fixed from the program folder, config.ini values read
 * on every access, the machine's MAC address and the password cipher. A small line-based ini layer
 * does the file work. readLines loads the whole file, and findKeys scans it for one section,
 * mapping each key to its line index and reporting where a new key would go. The public read,
 * write and delete methods act on that map, and writes rewrite the whole file. GetPrintPram reuses
 * the same scan to turn the [PrintInfo] section of PrintArgument.ini into JSON, and no state is
 * kept between calls.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace sydenor.printhub.notify
{
    /// <summary>
    /// 客户端公共信息：程序目录、配置文件(ini)、密码加解密.
    /// </summary>
    public static class ClientCommon
    {
        //程序所在目录(单元测试时为测试程序集所在目录).
        public static readonly string localPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        public static readonly string RootDir = localPath;
        /// <summary>
        /// Paths are joined with a backslash, which is why localPath drops any trailing separator:
        /// a base of C:\app\ gives C:\app\config.ini rather than C:\app\\config.ini.
        /// </summary>
        public static readonly string sConfigFile = localPath + @"\config.ini";
        public static readonly string sPrintArgument = localPath + @"\PrintArgument.ini";
        private static readonly string AES_KEY = "AES_KEY_16_BYTES";

        //每次使用时读取config.ini，配置修改后立即生效.
        public static string host { get { return ReadIniData("ServerIP", "", sConfigFile, "Config"); } }
        public static string mode { get { return ReadIniData("LoginMode", "0", sConfigFile, "Config"); } }
        public static string userName { get { return ReadIniData("UserName", "", sConfigFile, "Config"); } }
        public static string password { get { return ReadIniData("Password", "", sConfigFile, "Config"); } }
        public static string defaultPrinter { get { return ReadIniData("DefaultPrinter", "", sConfigFile, "Config"); } }
        public static string DocRootPath { get { return ReadIniData("DocRootPath", "", sConfigFile, "Config"); } }
        /// <summary>
        /// Values come back as trimmed text with no parsing. The defaults "0" and "false" apply
        /// only when the file, section or key is missing, so a line such as PortShared= yields ""
        /// and not the default.
        /// </summary>
        public static string portShared { get { return ReadIniData("PortShared", "false", sConfigFile, "Config"); } }

        /// <summary>
        /// 本机第一个已启用的非回环网卡的物理地址.
        /// </summary>
        public static string mac
        {
            get
            {
                // Any adapter that is up and not loopback qualifies, taken in the order
                // GetAllNetworkInterfaces reports, even one with no IPv4 address. This can
                // therefore name a different adapter than IPHelper.getLocalIP uses.
                NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                    n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                // PhysicalAddress.ToString gives the bytes as uppercase hex with no separators,
                // e.g. 001A2B3C4D5E.
                return adapter == null ? "" : adapter.GetPhysicalAddress().ToString();
            }
        }

        /// <summary>
        /// 读ini：文件、节或键不存在时返回默认值.
        /// </summary>
        public static string ReadIniData(string key, string noText, string iniFilePath, string section)
        {
            List<string> lines = readLines(iniFilePath);
            int end;
            int index;
            // Section and key names match case-insensitively, and a key listed twice answers with
            // its first line.
            if (!findKeys(lines, section, out end).TryGetValue(key, out index))
            {
                return noText;
            }
            return valueAt(lines, index);
        }

        /// <summary>
        /// 写ini：没有文件、节或键时创建，已有时替换其值.
        /// </summary>
        public static bool WriteIniData(string key, string value, string iniFilePath, string section)
        {
            List<string> lines = readLines(iniFilePath);
            int end;
            int index;
            if (findKeys(lines, section, out end).TryGetValue(key, out index))
            {
                // The whole line is rebuilt, so spacing around '=' and the key's spelling become
                // the caller's. Only the first of duplicate keys changes.
                lines[index] = key + "=" + value;
            }
            else if (end < 0)
            {
                // With no such section (end is -1), the header and line are appended at the end of
                // the file; a missing file is created holding just these two lines.
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            else
            {
                // end points just past the section's last non-empty line, so trailing blank
                // separators stay after it. For example, ["[Config]","A=1","","[Other]"] has end 2
                // and becomes ["[Config]","A=1","B=2","","[Other]"].
                lines.Insert(end, key + "=" + value);
            }
            // The whole file is rewritten. An I/O failure throws here, so true means the write
            // completed.
            File.WriteAllLines(iniFilePath, lines);
            return true;
        }

        /// <summary>
        /// 删除ini中的键.
        /// </summary>
        public static bool DeleteIniData(string key, string iniFilePath, string section)
        {
            List<string> lines = readLines(iniFilePath);
            int end;
            int index;
            if (!findKeys(lines, section, out end).TryGetValue(key, out index))
            {
                // Nothing is written when the key is absent.
                return false;
            }
            // Only the first of duplicate keys is removed, so a later duplicate then becomes the
            // one reads return.
            lines.RemoveAt(index);
            File.WriteAllLines(iniFilePath, lines);
            return true;
        }

        /// <summary>
        /// index comes from findKeys, so the line holds '=' after a non-empty key. Everything after
        /// the first '=' is the value, so "a=b=c" gives "b=c".
        /// </summary>
        private static string valueAt(List<string> lines, int index)
        {
            return lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        private static List<string> readLines(string iniFilePath)
        {
            // A missing file reads as no lines, which every caller treats as "no section".
            return File.Exists(iniFilePath) ? File.ReadAllLines(iniFilePath).ToList() : new List<string>();
        }

        /// <summary>
        /// 找出节中各键所在的行；end为该节最后一个非空行之后的位置，没有该节时为-1.
        /// </summary>
        private static Dictionary<string, int> findKeys(List<string> lines, string section, out int end)
        {
            Dictionary<string, int> keys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            end = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                // Lines are trimmed first, so indented headers and keys are still recognised.
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Each header resets inSection, so a section that appears twice is scanned
                    // twice and its keys merge. A later non-matching header does not reset end.
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                    {
                        // A header with nothing under it puts end just after the header.
                        end = i + 1;
                    }
                }
                else if (inSection && line.Length > 0)
                {
                    // Blank lines do not advance end, which keeps inserted keys before blank
                    // separator lines.
                    end = i + 1;
                    // A line without '=' gives IndexOf -1, which Math.Max turns into 0 and an
                    // empty key. That key is skipped, as is a line starting with '='.
                    string key = line.Substring(0, Math.Max(line.IndexOf('='), 0)).Trim();
                    if (key.Length > 0 && !keys.ContainsKey(key))
                    {
                        keys.Add(key, i);
                    }
                }
            }
            return keys;
        }

        /// <summary>
        /// 打印参数：PrintArgument.ini中[PrintInfo]的全部键值，转成json.
        /// </summary>
        public static string GetPrintPram(string isFromMessage)
        {
            List<string> lines = readLines(sPrintArgument);
            int end;
            JObject param = new JObject();
            // Each [PrintInfo] key becomes a string property. With no file or section, only
            // isFromMessage is sent.
            foreach (KeyValuePair<string, int> key in findKeys(lines, "PrintInfo", out end))
            {
                param[key.Key] = valueAt(lines, key.Value);
            }
            // Set last, so it overrides a [PrintInfo] key spelled exactly isFromMessage.
            param["isFromMessage"] = isFromMessage;
            // Compact output, e.g. {"DocName":"report.pdf","isFromMessage":"true"}.
            return param.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// 解密config.ini中保存的密码(AES-128 ECB PKCS7, Base64).
        /// </summary>
        public static string AesDecrypt(string text)
        {
            // Text that is not Base64 throws FormatException. Ciphertext whose padding does not
            // check out after decryption throws CryptographicException.
            byte[] data = Convert.FromBase64String(text);
            // The constant is 16 UTF-8 bytes, giving a 128-bit key.
            data = aes(Encoding.UTF8.GetBytes(AES_KEY), false).TransformFinalBlock(data, 0, data.Length);
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// AES-128 ECB PKCS7 加密，返回大写十六进制.
        /// </summary>
        public static string AesEncrypt2Hex(string text, byte[] key)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            data = aes(key, true).TransformFinalBlock(data, 0, data.Length);
            // BitConverter writes "AB-CD-…", and removing the dashes leaves two hex digits per
            // byte. PKCS7 pads to the next multiple of 16, so a 5-byte text gives 32 hex
            // characters and a 16-byte text gives 64.
            return BitConverter.ToString(data).Replace("-", "");
        }

        private static ICryptoTransform aes(byte[] key, bool encrypt)
        {
            // RijndaelManaged's default 128-bit block makes this AES, with the key length picking
            // 128, 192 or 256 bits. A key of another length throws when assigned, and ECB takes no
            // IV.
            RijndaelManaged rijndael = new RijndaelManaged { Key = key, Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 };
            return encrypt ? rijndael.CreateEncryptor() : rijndael.CreateDecryptor();
        }
    }
}
