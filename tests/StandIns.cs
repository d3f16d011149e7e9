/*
 * Shared fixtures for the tests. Setup writes config.ini and the print-argument file and polls for
 * conditions. Server runs PrintServer.exe under mono against a generated JSON settings file.
 * Listener wraps the program's TcpServer and queues what it receives. Tests run one at a time,
 * because they share the config file, port 18180 and Router's current node. Server and Listener
 * must be disposed to stop the process or the listener.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace sydenor.printhub.notify.Tests
{
    /// <summary>
    /// The config.ini a test needs, beside the test assembly where ClientCommon reads it.
    /// </summary>
    static class Setup
    {
        /// <summary>
        /// Port and Host must name the same port; Server passes Port as its first port argument.
        /// </summary>
        public const int Port = 18180;
        public const string Host = "127.0.0.1:18180";
        public const string Password = "QIG/CwJQ+Yr9/ohpzlVnFu==";      // AES/Base64 of 123456
        public const string WrongPassword = "172LM/+3oS+vR3afWlM6eF==";  // AES/Base64 of wrongpw

        /// <summary>
        /// Each setting is "Key=Value" and replaces the default of that key. Splitting at the first
        /// '=' lets values contain '='. A setting without '=' makes Substring throw, because
        /// IndexOf returns -1.
        /// </summary>
        public static void Config(params string[] settings)
        {
            var values = new Dictionary<string, string>
            {
                { "ServerIP", Host }, { "LoginMode", "0" }, { "UserName", "user1" }, { "Password", Password },
                { "PortShared", "false" }, { "CloudClient", "false" },
                { "ClientSetup", "http://" + Host + "/printcloud/printservice/clientsetup" }
            };
            foreach (string setting in settings)
            {
                values[setting.Substring(0, setting.IndexOf('='))] = setting.Substring(setting.IndexOf('=') + 1);
            }
            // The file is rewritten whole with one [Config] section, so keys from an earlier call
            // do not survive.
            File.WriteAllLines(ClientCommon.sConfigFile, new[] { "[Config]" }.Concat(values.Select(v => v.Key + "=" + v.Value)));
            // Resetting the Router here ties its current node to the config just written.
            Router.Instance.resetCurrentNode();
        }

        /// <summary>
        /// Writes the document to a temporary .ps file and points a [PrintInfo] RawPath entry at
        /// it, followed by the extra property lines. It returns the path so the caller can remove
        /// the file.
        /// </summary>
        public static string PrintJob(byte[] content, string properties = "DocName=report.pdf")
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ps");
            File.WriteAllBytes(file, content);
            File.WriteAllText(ClientCommon.sPrintArgument, "[PrintInfo]\nRawPath=" + file + "\n" + properties + "\n");
            return file;
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart, for about 10 seconds. A final check then fails the
        /// test with the given description.
        /// </summary>
        public static void Until(Func<bool> condition, string what)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition(), what);
        }

        /// <summary>
        /// Checks the machine's active TCP listeners on any local address for the port.
        /// </summary>
        public static bool Listening(int port)
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port);
        }
    }

    /// <summary>
    /// The print server stand-in, run as its own process on 127.0.0.1 (master port and any node ports).
    /// </summary>
    sealed class Server : IDisposable
    {
        /// <summary>
        /// A unique folder per instance keeps the settings and jobs of separate servers apart.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "printserver-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder output = new StringBuilder();
        private readonly Process process;

        public Server(string settings = "{}", params int[] nodePorts)
        {
            JObject all = JObject.Parse(@"{ accounts: [ { userName: 'user1', password: '123456', userid: '1001' } ],
                admin: { userName: 'admin', password: 'admin123' }, ips: [ '127.0.0.1' ], jobsFolder: 'jobs' }");
            all.Merge(JObject.Parse(settings), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "printserver.json"), all.ToString());
            // The master port comes first and node ports follow, for example "18180 18181" for one
            // node on 18181.
            string ports = string.Join(" ", new[] { Setup.Port }.Concat(nodePorts));
            process = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" {2}",
                Path.Combine(ClientCommon.localPath, "PrintServer.exe"), Path.Combine(Dir, "printserver.json"), ports))
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Output arrives on another thread, so the buffer is locked both here and in Output.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            // The constructor blocks until the process prints "listening", or fails after about 10
            // seconds.
            Setup.Until(() => Output.Contains("listening"), "print server stand-in started");
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public string Jobs { get { return Path.Combine(Dir, "jobs"); } }

        /// <summary>
        /// Jobs are stored as id.json and id.doc in the jobs folder named by jobsFolder.
        /// </summary>
        public JObject Job(string id)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(Jobs, id + ".json")));
        }

        public byte[] Document(string id)
        {
            return File.ReadAllBytes(Path.Combine(Jobs, id + ".doc"));
        }

        /// <summary>
        /// Waiting for the process to exit comes before deleting its folder.
        /// </summary>
        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// The program's own TcpServer on TcpServer.listenPort, collecting what it receives.
    /// </summary>
    sealed class Listener : IDisposable
    {
        /// <summary>
        /// A blocking queue lets Next wait until the handler adds a message.
        /// </summary>
        private readonly BlockingCollection<string> messages = new BlockingCollection<string>();
        private readonly TcpServer server = new TcpServer();

        public Listener()
        {
            // The handler is attached before listening starts, so no early message is lost.
            server.messageHandler += (sender, e) => messages.Add(e.Msg);
            server.startListen();
            Setup.Until(() => Setup.Listening(TcpServer.listenPort), "TcpServer listening");
        }

        public string Next()
        {
            string message;
            // Waits up to 15 seconds for the next message and fails the test if none arrives.
            Assert.True(messages.TryTake(out message, 15000), "a message arrived");
            return message;
        }

        public void Dispose()
        {
            server.stopListen();
        }
    }
}
