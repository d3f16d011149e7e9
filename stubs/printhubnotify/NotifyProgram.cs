// Stand-in for the notify program printhubnotify.exe, another program than this one; not the real one.
// It does what the notify side does with the back end's own classes: registers its listen port and
// logs in with the config.ini beside it, listens with TcpServer, accepts each message signed for its
// user or, as a back end that isn't logged in signs it, for TcpClient.tempUserId (Utils.unEncryptMessage),
// prints it and appends it to notify-messages.log beside it.
// It runs until it is stopped.
using System;
using System.IO;

namespace sydenor.printhub.notify.stubs
{
    class NotifyProgram
    {
        static void Main(string[] args)
        {
            print("printhubnotify stand-in started with: " + string.Join(" ", args));
            Login.Instance.setListenPort(TcpServer.listenPort);
            Login.Instance.connectServer();
            TcpServer server = new TcpServer();
            server.messageHandler += (sender, e) =>
            {
                //未登录的后台(如登录失败时)用 TcpClient.tempUserId 签名.
                string msg = Utils.unEncryptMessage(Login.Instance.getUserId(), e.Msg);
                if (string.IsNullOrEmpty(msg))
                {
                    msg = Utils.unEncryptMessage(TcpClient.tempUserId, e.Msg);
                }
                if (string.IsNullOrEmpty(msg))
                {
                    return;
                }
                lock (server)
                {
                    File.AppendAllText(ClientCommon.localPath + @"\notify-messages.log", msg + Environment.NewLine);
                }
                print(msg);
            };
            server.startListen();
        }

        //写日志和控制台；启动它的程序不读也不留控制台时，控制台不可写.
        private static void print(string text)
        {
            LogHelper.WriteLog(text);
            try
            {
                Console.WriteLine(text);
            }
            catch (IOException)
            {
            }
        }
    }
}
