/*
 * Drives the program's classes end to end. Each test sets config.ini with Setup.Config and creates
 * a Server from settings JSON and ports, sometimes with a TCP Listener. It then calls UploadFile,
 * Login, Router or ConnectService and checks what the server kept, what was written back to
 * config.ini and which message arrived. Process-wide state carries over between tests: config.ini
 * beside the test assembly, the Login.Instance and Router.Instance objects, fixed ports such as
 * 18181 and 18182, and any running notify process. For that reason each test sets the config it
 * needs itself.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace sydenor.printhub.notify.Tests
{
    /// <summary>
    /// One test for each of the program's jobs, through the program's classes as it joins them, against the stand-ins.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Reads the same [Config] section the program uses. A missing key gives "", which the
        /// ServerNodes loop below relies on to stop.
        /// </summary>
        private static string ConfigValue(string key)
        {
            return ClientCommon.ReadIniData(key, "", ClientCommon.sConfigFile, "Config");
        }

        private static string TempFile(string text)
        {
            // GetTempFileName creates an empty file under a unique name; the caller deletes it.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void UploadStoresTheJobWritesItsIdAndTellsTheNotifyProgram()
        {
            using (Server server = new Server())
            using (Listener listener = new Listener())
            {
                Setup.Config("CloudClient=true");
                byte[] content = Encoding.UTF8.GetBytes("%!PS print job");
                string file = Setup.PrintJob(content);

                Assert.True(new UploadFile().upload());

                string jobId = ConfigValue("JobId");
                // The stored document must equal the original bytes. The server side undoes gzip
                // when the data starts with 1f 8b, so this holds whether or not the client
                // compresses.
                Assert.Equal(content, server.Document(jobId));
                Assert.Equal("report.pdf", (string)server.Job(jobId)["printProperties"]["DocName"]);
                Assert.False(File.Exists(file));
                // The success text must arrive at the listener signed for user id 1001; a message
                // signed for another id does not decrypt.
                Assert.Equal(ClientRes.upload_succ, Utils.unEncryptMessage("1001", listener.Next()));
            }
        }

        [Fact]
        public void UploadSendsTheZipInPartsWhenTheServerAsks()
        {
            using (Server server = new Server("{ UploadFileMaxSize: 1 }"))
            {
                Setup.Config();
                byte[] content = new byte[2500000];
                // A fixed seed keeps the run repeatable, and random bytes barely compress. The
                // expected three part posts therefore depend on both this size and the limit of 1
                // given to the server; changing either changes the count.
                new Random(7).NextBytes(content);
                Setup.PrintJob(content);

                Assert.True(new UploadFile().upload());

                // The match uses the mixed-case path postPrintFile, so the case used in the
                // request URL matters here.
                Assert.Equal(3, Regex.Matches(server.Output, "POST /printhub/printservice/postPrintFile").Count);
                Assert.Equal(content, server.Document(ConfigValue("JobId")));
            }
        }

        [Fact]
        public void PortSharedUploadMovesTheJobIntoTheDatedFolderAndTheServerPushesTheMessageToTheListenPort()
        {
            string share = Path.Combine(Path.GetTempPath(), "share-" + Guid.NewGuid().ToString("N"));
            using (Server server = new Server())
            using (Listener listener = new Listener())
            {
                Setup.Config("PortShared=true", "DocRootPath=" + share, "CloudClient=true");
                // Setting the listen port before the upload logs in is what makes the login carry
                // isfrommessage and listenPort, which the assertion below looks for.
                Login.Instance.setListenPort(TcpServer.listenPort);
                byte[] content = Encoding.UTF8.GetBytes("shared job");
                string file = Setup.PrintJob(content);

                Assert.True(new UploadFile().upload());

                DateTime today = DateTime.Now;
                // Folder names use unpadded numbers, e.g. month 3 gives folder 3, not 03. Exactly
                // one file must be there, ending in .ps.
                string moved = Directory.GetFiles(Path.Combine(share, today.Year.ToString(), today.Month.ToString(), today.Day.ToString())).Single();
                Assert.EndsWith(".ps", moved);
                Assert.False(File.Exists(file));
                Assert.Equal(content, server.Document(ConfigValue("JobId")));
                // The value is True with a capital T, but the server compares "true"
                // case-insensitively, so the listen address is still registered. That registration
                // is what lets the server push the message checked next.
                Assert.Contains("isfrommessage=True&listenPort=" + TcpServer.listenPort, server.Output);
                Assert.Equal(ClientRes.upload_succ, Utils.unEncryptMessage("1001", listener.Next()));
            }
            Directory.Delete(share, true);
        }

        [Theory]
        [InlineData("0")]
        [InlineData("1")]
        [InlineData("2")]
        [InlineData("3")]
        public void EachLoginModeGetsATokenFromAServerThatKnowsTheClientAndIsRefusedByOneThatDoesNot(string mode)
        {
            // This server knows the machine's MAC and its current domain user, so each mode has an
            // account to match.
            string known = new JObject
            {
                { "macs", new JArray(ClientCommon.mac) },
                { "domainUsers", new JArray(new JObject { { "domain", Environment.UserDomainName }, { "user", Environment.UserName } }) }
            }.ToString();
            using (new Server(known))
            {
                Setup.Config("LoginMode=" + mode);
                Assert.True(Login.Instance.connectServer());
                Assert.False(string.IsNullOrEmpty(Login.Instance.strToken));
            }
            using (new Server("{ ips: [] }"))
            {
                // The second server gets an empty IP list and the config a wrong password, so
                // whichever way the mode logs in, it must be refused and errMsg set.
                Setup.Config("LoginMode=" + mode, "Password=" + Setup.WrongPassword);
                Assert.False(Login.Instance.connectServer());
                Assert.False(string.IsNullOrEmpty(Login.Instance.errMsg));
            }
        }

        [Fact]
        public void ServerChoiceTakesTheLivingNodeWhoseRangeHoldsTheClientAndKeepsTheNodeListIn480CharacterParts()
        {
            string clientIP = IPHelper.getLocalIP(null);
            // The 80 ranges come to 10×12 + 70×13 characters plus 79 semicolons, which is 1109.
            // The nodes JSON is therefore longer than 960 characters and must be stored in at
            // least three parts of at most 480. None of these ranges includes an ordinary client
            // address, so only node 18182, whose range is the client's own IP, fits.
            string otherRanges = string.Join(";", Enumerable.Range(0, 80).Select(i => "11.0." + i + ".1-255"));
            JArray nodes = new JArray(
                new JObject { { "ip", "127.0.0.1" }, { "listenport", 18181 }, { "iprange", otherRanges } },
                new JObject { { "ip", "127.0.0.1" }, { "listenport", 18182 }, { "iprange", clientIP } });
            using (new Server(new JObject { { "nodes", nodes } }.ToString(), 18181, 18182))
            {
                Setup.Config();

                // The result is scheme, host and port with no trailing slash.
                Assert.Equal("http://127.0.0.1:18182", Router.Instance.getAvaliableServer());

                Assert.Equal("http://127.0.0.1:18182", ConfigValue("LastNodeServer"));
                Assert.Equal(clientIP, ConfigValue("LastClientIP"));
                List<string> parts = new List<string> { ConfigValue("ServerNodes") };
                // The first part is stored under ServerNodes and the rest under ServerNodes0,
                // ServerNodes1 and so on, until a key reads as "".
                for (int i = 0; ConfigValue("ServerNodes" + i) != ""; i++)
                {
                    parts.Add(ConfigValue("ServerNodes" + i));
                }
                Assert.True(parts.Count > 2);
                Assert.All(parts, part => Assert.True(part.Length <= 480));
                // Joining the parts in order must give back the compact node JSON exactly.
                Assert.Equal(nodes.ToString(Formatting.None), string.Concat(parts));
            }
        }

        [Fact]
        public void ServerChoiceFindsNoServerWithoutAMasterAndKeepsTheLastNodeWhenItCannotListTheNodes()
        {
            FieldInfo router = typeof(Router).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static);
            // Clearing the cached Router first makes this test see the config it sets, and the
            // finally block clears it again for later tests.
            router.SetValue(null, null);
            try
            {
                Setup.Config("ServerIP=");
                // With no master address configured, the answer is "".
                Assert.Equal("", Router.Instance.getAvaliableServer());

                using (HttpListener node = new HttpListener()) //a node that tells its time and answers nothing else
                {
                    node.Prefixes.Add("http://127.0.0.1:18181/");
                    node.Start();
                    new Thread(() =>
                    {
                        try
                        {
                            // GetContext throws once the listener is disposed at the end of the
                            // using block, which ends this loop. IsBackground keeps the thread
                            // from holding the test process open.
                            while (true)
                            {
                                HttpListenerContext request = node.GetContext();
                                bool time = request.Request.Url.AbsolutePath.EndsWith("getServerTime");
                                request.Response.StatusCode = time ? 200 : 404;
                                byte[] body = Encoding.UTF8.GetBytes(time ? "{code:'01',localIP:'127.0.0.1'}" : "");
                                request.Response.OutputStream.Write(body, 0, body.Length);
                                request.Response.Close();
                            }
                        }
                        catch (Exception) { } //stopped
                    }) { IsBackground = true }.Start();
                    // Nothing listens on 18183, so the node list cannot be fetched. The last node
                    // is expected to be kept because LastClientIP matches the current address and
                    // that node still answers getServerTime.
                    Setup.Config("ServerIP=127.0.0.1:18183", "LastNodeServer=http://127.0.0.1:18181", "LastClientIP=" + IPHelper.getLocalIP(null));

                    Assert.Equal("http://127.0.0.1:18181", Router.Instance.getAvaliableServer());
                }
            }
            finally
            {
                router.SetValue(null, null);
            }
        }

        [Fact]
        public void JobListShowsEachJobsNameColourDuplexPagesPaperAndTime()
        {
            using (new Server())
            {
                Setup.Config();
                Assert.True(Login.Instance.connectServer());
                string file = TempFile("job");
                // A null result from UploadJob means the upload succeeded.
                Assert.Null(Login.Instance.UploadJob(file, "{DocName:'grey.pdf',PageCount:'3',Duplex:'OneSided',Color:'Grayscale',PageSize:'A4'}", true));
                Assert.Null(Login.Instance.UploadJob(file, "{DocName:'colour.pdf',PageCount:'5',Duplex:'TwoSidedLongEdge',Color:'Color',PageSize:'A3'}", true));

                List<JobInfoModel> jobs = Login.Instance.getJobs();

                JobInfoModel grey = jobs.Single(j => j.Name == "grey.pdf");
                JobInfoModel colour = jobs.Single(j => j.Name == "colour.pdf");
                // The server hands the properties back as given, so the client must turn Grayscale
                // into 黑白, OneSided into 单面, Color into 彩色 and TwoSidedLongEdge into 双面, and the
                // PageCount text "3" into the number 3.
                Assert.Equal(new object[] { "黑白", "单面", 3, "A4" }, new object[] { grey.ColorType, grey.SimpleDuplexType, grey.PageCount, grey.PageSize });
                Assert.Equal(new object[] { "彩色", "双面", 5, "A3" }, new object[] { colour.ColorType, colour.SimpleDuplexType, colour.PageCount, colour.PageSize });
                // The server sends submittime as milliseconds since 1970 UTC, so the client's
                // conversion must land within the last minute of local time.
                Assert.InRange(grey.CreateTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
                File.Delete(file);
            }
            // Outside the using block the server is gone, so the job list comes back null and
            // errMsg starts with 连接服务器失败.
            Assert.Null(Login.Instance.getJobs()); //the server has stopped
            Assert.StartsWith("连接服务器失败", Login.Instance.errMsg);
        }

        [Fact]
        public void DeletedJobsAreGoneFromTheServer()
        {
            using (Server server = new Server())
            {
                Setup.Config();
                Assert.True(Login.Instance.connectServer());
                string file = TempFile("job");
                Assert.Null(Login.Instance.UploadJob(file, "{DocName:'a.pdf'}", true));
                string jobId = ConfigValue("JobId");

                Login.Instance.deleteJobs(jobId);

                Assert.Empty(Login.Instance.getJobs());
                // The server deletes both the job's .json and .doc files, and only for the
                // logged-in user's own jobs.
                Assert.False(File.Exists(Path.Combine(server.Jobs, jobId + ".json")));
                File.Delete(file);
            }
        }

        [Fact]
        public void LogOutMakesTheServerDropTheTokenAndTheJobListLogsInAgain()
        {
            using (new Server())
            {
                Setup.Config();
                Assert.True(Login.Instance.connectServer());
                string token = Login.Instance.strToken;
                ConnectService service = new ConnectService();
                Assert.NotNull(service.GetJobList(token));

                Login.Instance.exit();

                // Once the token is dropped, the server answers code 91 for the old one. The list
                // then comes back null with m_strError set.
                Assert.Null(service.GetJobList(token));
                Assert.NotNull(service.m_strError);
                Assert.NotNull(Login.Instance.getJobs());
                // getJobs logs in again, and each login gets a new Guid token.
                Assert.NotEqual(token, Login.Instance.strToken);
            }
        }

        [Fact]
        public void NotifyProgramIsStartedWhenNotRunningAndTakesOnlyMessagesSignedForItsUser()
        {
            string log = Path.Combine(ClientCommon.localPath, "notify-messages.log");
            // Deleting the log first ensures that lines from an earlier run cannot satisfy the
            // checks below.
            File.Delete(log);
            using (new Server())
            {
                try
                {
                    Setup.Config();
                    Assert.True(Login.Instance.connectServer());

                    // The false result is followed by a wait for the listen port, so the call is
                    // expected to start the notify program when it is not running.
                    Assert.False(Utils.notificationIsStarted(ClientCommon.localPath));
                    Setup.Until(() => Setup.Listening(TcpServer.listenPort), "notify program listening");
                    TcpClient.sendMessage("hello");
                    // A 3000-character message checks that long messages arrive whole as one log
                    // line.
                    TcpClient.sendMessage(new string('x', 3000));
                    using (Socket reset = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                    {
                        reset.Connect("127.0.0.1", TcpServer.listenPort);
                        // A zero linger makes the close a reset, which checks that the listener
                        // keeps serving after an aborted connection.
                        reset.LingerState = new LingerOption(true, 0); //closes with a reset
                    }
                    using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient("127.0.0.1", TcpServer.listenPort))
                    {
                        // Signed for an unknown user, this decrypts neither with the logged-in
                        // user nor with TcpClient.tempUserId, so it must not reach the log.
                        byte[] forged = Encoding.UTF8.GetBytes(Utils.encryptMessage("someone else", "forged"));
                        client.GetStream().Write(forged, 0, forged.Length);
                    }
                    Setup.Config("Password=" + Setup.WrongPassword);
                    Setup.PrintJob(new byte[] { 1 });
                    // With joRet cleared and a wrong password, the upload fails before login. The
                    // error must then be signed with TcpClient.tempUserId, which the notify side
                    // also tries.
                    Login.Instance.joRet = null; //as in a new Backend.exe, not logged in
                    Assert.False(new UploadFile().upload());

                    Setup.Until(() => File.Exists(log) && File.ReadAllText(log).Contains(Login.PREFIX_LOGIN_ERROR), "login error noted");
                    string[] lines = File.ReadAllLines(log);
                    Assert.Contains("hello", lines);
                    Assert.Contains(new string('x', 3000), lines);
                    Assert.Contains(Login.PREFIX_LOGIN_ERROR + "用户名或密码错误", lines);
                    Assert.DoesNotContain("forged", lines);
                }
                finally
                {
                    // Killing every process with the notify name keeps the next test from finding
                    // one already running.
                    foreach (Process notify in Process.GetProcessesByName(Utils.processName))
                    {
                        notify.Kill();
                        notify.WaitForExit();
                    }
                }
            }
        }

        [Fact]
        public void JobCompletedIsRecordedByTheServer()
        {
            using (Server server = new Server())
            {
                Setup.Config();

                // No login comes first because the server records jobcompleted before it checks
                // any token.
                Login.Instance.jobCompleted("report.pdf", @"C:\docs\report.pdf");

                Assert.Contains("report.pdf\tC:\\docs\\report.pdf", File.ReadAllText(Path.Combine(server.Jobs, "completed.log")));
            }
        }

        [Fact]
        public void ClientSetupRegistersTheMacSoThatMacLoginWorksAndRefusesAWrongAdmin()
        {
            // The admin password holds & and +, which must survive form encoding for the server's
            // exact comparison to match.
            using (new Server("{ macs: [], admin: { password: 'admin&123+' } }"))
            {
                Setup.Config("LoginMode=1");
                Assert.False(Login.Instance.connectServer());
                ConnectService service = new ConnectService();

                Assert.False(service.InitClientSetting("admin", "wrong", ClientCommon.mac));
                // The server's refusal text differs from this one, so the client must set its own
                // message rather than passing the server's through.
                Assert.Equal("用户名或密码错误", service.m_strError);
                Assert.True(service.InitClientSetting("admin", "admin&123+", ClientCommon.mac));

                // The server adds the MAC to its set at once, so MAC login now succeeds on the
                // same server.
                Assert.True(Login.Instance.connectServer());
            }
        }

        [Fact]
        public void WatermarkIsFetchedIntoABitmapAndAMissingOneFails()
        {
            using (new Server())
            {
                Setup.Config();
                Bitmap bitmap = null;

                Assert.True(new ConnectService().GetWatermarkFile(Setup.Host, "/printhub/watermark/watermark.png", ref bitmap));

                // The server serves watermark files by file name from its own program folder, and
                // this one must load as a 64×32 image.
                Assert.Equal(new Size(64, 32), bitmap.Size);
                ConnectService service = new ConnectService();
                // A missing file gets status 404, which must show as a failure with 连接服务器失败.
                Assert.False(service.GetWatermarkFile(Setup.Host, "/printhub/watermark/missing.png", ref bitmap));
                Assert.StartsWith("连接服务器失败", service.m_strError);
            }
        }

        [Fact]
        public void PostedPropertiesAreStoredByTheServer()
        {
            using (Server server = new Server())
            {
                Setup.Config();
                Assert.True(Login.Instance.connectServer());

                Assert.True(new ConnectService().PostMesg(Login.Instance.strToken, "{DocName:'props.pdf',Copies:'2'}", Setup.Host, "printer-7"));

                // Single works because each test gets a new Server, so the job folder holds only
                // this properties-only job.
                JObject job = server.Job(Path.GetFileNameWithoutExtension(Directory.GetFiles(server.Jobs, "*.json").Single()));
                Assert.Equal("2", (string)job["printProperties"]["Copies"]);
                Assert.Equal("printer-7", (string)job["defPrinterId"]);
            }
        }

        [Fact]
        public void LogGoesThroughLog4netWithItsConfigAndToTheTempFileWithout()
        {
            string marker = Guid.NewGuid().ToString();
            string config = Path.Combine(ClientCommon.localPath, "log4net.config");
            string temp = Environment.GetEnvironmentVariable("TEMP");

            LogHelper.WriteLog(marker);
            // The first write above goes through log4net.config into backend.log. Renaming that
            // file then forces the second write to take the path used when no config is present.
            File.Move(config, config + ".off");
            // Path.GetTempPath consults TMP before TEMP, so setting TEMP to its result makes the
            // expected file location certain.
            Environment.SetEnvironmentVariable("TEMP", Path.GetTempPath());
            try
            {
                LogHelper.WriteLog(marker + " without config");
            }
            finally
            {
                // Both changes are restored before any assertion runs, so a failing check cannot
                // leave the config renamed or TEMP altered.
                File.Move(config + ".off", config);
                Environment.SetEnvironmentVariable("TEMP", temp);
            }

            Assert.Contains(marker, File.ReadAllText(Path.Combine(ClientCommon.localPath, "backend.log")));
            Assert.Contains(marker + " without config", File.ReadAllText(Path.Combine(Path.GetTempPath(), "printhub-central-info.log")));
        }
    }
}
