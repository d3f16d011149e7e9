/*
 * Accepts TCP connections on every local interface at listenPort, on a thread of its own. Each
 * connection gets a thread that reads until the sender closes, decodes the bytes as UTF-8 and
 * raises messageHandler with the text. stopListen clears the running flag and stops the listener.
 * The port is read from the INI file and cached in _listenPort.
 */
using log4net.Repository.Hierarchy;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace sydenor.printhub.notify
{
    public class TcpServer
    {
        private TcpListener listener = null;
        private bool isRunning = false;
        public static int listenPort
        {
            get
            {
                if (_listenPort == 0)
                {
                    // The default is "50000". A failed parse leaves _listenPort at 0, so the next
                    // access reads the file again.
                    string listenPortStr = ClientCommon.ReadIniData("", "50000", ClientCommon.sConfigFile, "Config");
                    int.TryParse(listenPortStr, out _listenPort);
                }
                return _listenPort;
            }
        }

        private bool getRunning()
        { 
            // The flag is read and written under the same lock, so the accept loop sees a stop
            // requested from another thread.
            lock(this){
                return isRunning;
            }
        }
        private void setRunning(bool isRunning) {
            lock (this)
            {
                this.isRunning = isRunning;
            }
        }
        public static int _listenPort;
        /// <summary>
        /// 将服务器放在单独的线程里，入口。
        /// </summary>
        public void startListen()
        {
            // A foreground thread by default, so it keeps the process running until the accept
            // loop ends.
            Thread th = new Thread(() =>
            {
                start();
            });
            th.Start();
 
        }

        /// <summary>
        /// 开始listen，等客户端连接.
        /// </summary>
        private void start() {
            LogHelper.WriteLog("Starting TCP listener at " + listenPort.ToString());
            listener = new TcpListener(IPAddress.Any, listenPort);
            try
            {
                // If the port cannot be bound, the failure is logged, the thread ends and the
                // running flag stays false.
                listener.Start();
            }catch(Exception e){
                LogHelper.WriteLog("监听端口"+listenPort.ToString()+",失败:"+e.Message);
                return ;
            }
            LogHelper.WriteLog("监听端口"+listenPort.ToString()+",成功");
            setRunning( true);
            while (getRunning()) //是否中断
            {
                try
                {
                    // Blocks until a client connects; listener.Stop from stopListen makes it
                    // throw, and the loop then checks the flag again.
                    Socket client = listener.AcceptSocket();
                    Thread th = new Thread(() =>
                    {
                        try
                        {
                            byte[] buff = new byte[1024];
                            MemoryStream received = new MemoryStream();
                            int size;
                            // Receive returns 0 only once the sender has closed, which
                            // TcpClient.sendMessage does after writing.
                            while ((size = client.Receive(buff)) > 0) //发送方写完即关闭连接
                            {
                                received.Write(buff, 0, size);
                            }
                            String message = Encoding.UTF8.GetString(received.ToArray());
                            raiseMessageEvent(message);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog("接收消息失败," + ex.Message);
                        }
                        finally
                        {
                            client.Close();
                        }
                    });
                    th.Start();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }
        /// <summary>
        /// 停止listen
        /// </summary>
        public void stopListen() {
            setRunning( false);
            if(listener!=null)
                listener.Stop();
        }

        public delegate void MessageEventHandler(object sender, MessageEvent e);
        public event MessageEventHandler messageHandler;  //定义事件

        /// <summary>  
        /// 触发事件  
        /// </summary>  
        /// <param name="e"></param>  
        protected virtual void OnMessageEvent(MessageEvent e)
        {
            // Handlers run on the per-connection thread, not on the thread that subscribed.
            if (e != null && messageHandler != null)
                messageHandler(this, e);
        }

        /// <summary>  
        /// 事件的分发者，处理一些事件之前的操作  
        /// </summary>  
        /// <param name="msg"></param>  
        private void raiseMessageEvent(string msg)
        {
            TcpServer.MessageEvent e = new MessageEvent(msg);
            OnMessageEvent(e);
        }

        public class MessageEvent
        {
            public string Msg { get; set; }
            public MessageEvent(string msg)
            {  
                this.Msg = msg;
            }
        }
    }
}
