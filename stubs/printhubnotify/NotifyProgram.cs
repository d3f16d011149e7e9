// Stand-in for the notify program printhubnotify.exe, another program than this one; not the real one.
// It does what the notify side does with the back end's own classes: registers its listen port and
// logs in with the config.ini beside it, listens with TcpServer, accepts each message signed for its
// user (Utils.unEncryptMessage), prints it and appends it to notify-messages.log beside it.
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
                string userId = Login.Instance.getUserId();
                string msg = Utils.unEncryptMessage(string.IsNullOrEmpty(userId) ? TcpClient.tempUserId : userId, e.Msg);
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
