/*
 * Finds the machine's IPv4 address by walking the adapters in the order the system lists them. It
 * skips adapters that are not up and loopback ones, and takes the first IPv4 unicast address
 * found. An adapter that is up but has only IPv6 addresses is passed over, and the method returns
 * "" when none qualifies.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace sydenor.printhub.notify
{
    public class IPHelper
    {
        /// <summary>
        /// 本机IPv4地址：第一个已启用的非回环网卡的第一个IPv4地址，没有时返回"".
        /// </summary>
        /// <param name="adapterName">未使用，调用方传null.</param>
        public static string getLocalIP(string adapterName)
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                UnicastIPAddressInformation address = adapter.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (address != null)
                {
                    return address.Address.ToString();
                }
            }
            return "";
        }
    }
}
