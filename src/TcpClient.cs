using Newtonsoft.Json.Linq;
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace sydenor.printhub.notify
{
    public class TcpClient
    {
        public static string tempUserId = "0239*(SDASDOP";
        public static void sendMessage(string msg)
        {
            String userId = Login.Instance.getUserId();
            if (string.IsNullOrEmpty(userId))
            {
                userId = tempUserId;
            }
            string realMsg = Utils.encryptMessage(userId, msg);
            using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient("127.0.0.1", TcpServer.listenPort))
            {
                NetworkStream stream = client.GetStream();
                Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(realMsg);
                stream.Write(bytes, 0, bytes.Length);
                // The receiver reads until the connection closes, so closing here is what ends the
                // message.
                stream.Close();
                client.Close();
            }
        }
    }
}
