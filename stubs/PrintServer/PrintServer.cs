// Stand-in for the print server's HTTP API, which can't be had here; not the real server.
// One process with one state, listening on 127.0.0.1 at each port it is given (the first is
// the master, the others are nodes). It serves the calls the back end makes, from its settings
// file and what it is sent: logins and tokens, the node list, jobs (kept in a folder), split
// uploads, share messages pushed over TCP, client setup, job-completed records, watermarks.
// Usage: mono PrintServer.exe printserver.json 18080 [18081 ...]
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace sydenor.printhub.notify.stubs
{
    class PrintServer
    {
        private readonly JObject settings;
        private readonly string jobsFolder;
        private readonly string completedLog;
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>(); //token -> userid
        private readonly Dictionary<string, IPEndPoint> listeners = new Dictionary<string, IPEndPoint>(); //userid -> 消息推送地址
        private readonly HashSet<string> macs;
        private readonly Dictionary<string, byte[][]> parts = new Dictionary<string, byte[][]>();
        private readonly Dictionary<string, byte[]> joinedFiles = new Dictionary<string, byte[]>();
        private readonly List<JObject> jobs = new List<JObject>();

        static void Main(string[] args)
        {
            PrintServer server = new PrintServer(Path.GetFullPath(args[0]));
            HttpListener listener = new HttpListener();
            foreach (string port in args.Skip(1))
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            }
            listener.Start();
            Console.WriteLine("print server stand-in listening on " + string.Join(" ", listener.Prefixes));
            while (true)
            {
                server.handle(listener.GetContext());
            }
        }

        PrintServer(string settingsFile)
        {
            settings = JObject.Parse(File.ReadAllText(settingsFile));
            jobsFolder = Path.Combine(Path.GetDirectoryName(settingsFile), (string)settings["jobsFolder"] ?? "jobs");
            Directory.CreateDirectory(jobsFolder);
            completedLog = Path.Combine(jobsFolder, "completed.log");
            macs = new HashSet<string>(list("macs").Select(m => (string)m), StringComparer.OrdinalIgnoreCase);
        }

        private JArray list(string name)
        {
            return (JArray)settings[name] ?? new JArray();
        }

        private void handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath.ToLowerInvariant();
            Console.WriteLine(req.HttpMethod + " " + req.RawUrl);
            byte[] body;
            string contentType = "application/json; charset=utf-8";
            try
            {
                if (path.StartsWith("/printhub/watermark/"))
                {
                    string image = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(req.Url.AbsolutePath));
                    if (File.Exists(image))
                    {
                        body = File.ReadAllBytes(image);
                        contentType = "image/png";
                    }
                    else
                    {
                        ctx.Response.StatusCode = 404;
                        body = Encoding.UTF8.GetBytes(fail("404", "not found").ToString(Formatting.None));
                    }
                }
                else
                {
                    byte[] file = null;
                    NameValueCollection form = req.HttpMethod == "POST" ? readForm(req, out file) : req.QueryString;
                    body = Encoding.UTF8.GetBytes(answer(path, form, file, req.RemoteEndPoint.Address).ToString(Formatting.None));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                body = Encoding.UTF8.GetBytes(fail("500", ex.Message).ToString(Formatting.None));
            }
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        private static NameValueCollection readForm(HttpListenerRequest req, out byte[] file)
        {
            NameValueCollection form = new NameValueCollection(req.QueryString);
            file = null;
            StreamContent content = new StreamContent(req.InputStream);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(req.ContentType);
            foreach (HttpContent part in content.ReadAsMultipartAsync().Result.Contents)
            {
                ContentDispositionHeaderValue disposition = part.Headers.ContentDisposition;
                if (disposition.FileName != null)
                {
                    file = part.ReadAsByteArrayAsync().Result;
                }
                else
                {
                    form[disposition.Name.Trim('"')] = part.ReadAsStringAsync().Result;
                }
            }
            return form;
        }

        private static JObject ok(string key = null, JToken value = null)
        {
            JObject answer = new JObject { { "code", "01" } };
            if (key != null)
            {
                answer[key] = value;
            }
            return answer;
        }

        private static JObject fail(string code, string err)
        {
            return new JObject { { "code", code }, { "err", err } };
        }

        private JObject answer(string path, NameValueCollection form, byte[] file, IPAddress caller)
        {
            switch (path)
            {
                case "/printhub/central/api/getservertime":
                    return ok("localIP", caller.ToString());
                case "/printhub/central/api/querycompanyhosts":
                    return ok("data", list("nodes").ToString(Formatting.None));
                case "/printhub/printservice/authbyuserpwd2":
                    JToken account = list("accounts").FirstOrDefault(a => (string)a["userName"] == form["username"]
                        && ClientCommon.AesEncrypt2Hex((string)a["password"], Encoding.UTF8.GetBytes("AES_KEY_16_BYTES")).Equals(form["pwd"], StringComparison.OrdinalIgnoreCase));
                    return account == null ? fail("92", "用户名或密码错误") : login((string)account["userid"], form, caller);
                case "/printhub/printservice/authbymac":
                    return macs.Contains(form["mac"] ?? "") ? login(form["mac"], form, caller) : fail("92", "终端未注册");
                case "/printhub/printservice/authbyip":
                    return list("ips").Any(ip => (string)ip == caller.ToString()) ? login(caller.ToString(), form, caller) : fail("92", "IP未授权");
                case "/printhub/printservice/authbydomainuser":
                    return list("domainUsers").Any(u => (string)u["domain"] == form["domain"] && (string)u["user"] == form["domainUser"])
                        ? login(form["domain"] + "\\" + form["domainUser"], form, caller) : fail("92", "域用户未授权");
                case "/printcloud/printservice/clientsetup":
                    if ((string)settings["admin"]["userName"] != form["adminName"] || (string)settings["admin"]["password"] != form["adminPwd"])
                    {
                        return fail("92", "管理员用户名或密码错误");
                    }
                    macs.Add(form["clientMac"]);
                    return ok();
                case "/printhub/printservice/jobcompleted":
                    File.AppendAllText(completedLog, form["docName"] + "\t" + form["docFilePath"] + Environment.NewLine);
                    return ok();
            }
            string userid;
            if (!tokens.TryGetValue(form["token"] ?? "", out userid))
            {
                return path.StartsWith("/printhub/") ? fail("91", "token无效，请重新登录") : fail("404", "not found");
            }
            switch (path)
            {
                case "/printhub/printservice/postprintfile":
                    return postPart(form, file);
                case "/printhub/printservice/fileupload":
                    return upload(userid, form, file);
                case "/printhub/printservice/getjoblist":
                    return ok("joblist", new JArray(jobs.Where(j => (string)j["userid"] == userid).Select(listed)));
                case "/printhub/api/sdk/deletejob":
                    foreach (string id in (form["jobs"] ?? "").Split(','))
                    {
                        jobs.RemoveAll(j => (string)j["id"] == id && (string)j["userid"] == userid);
                        File.Delete(Path.Combine(jobsFolder, id + ".json"));
                        File.Delete(Path.Combine(jobsFolder, id + ".doc"));
                    }
                    return ok();
                case "/printhub/printservice/messageclientexit":
                    tokens.Remove(form["token"]);
                    return ok();
                case "/printhub/printservice/sendsharemessage":
                    IPEndPoint listener;
                    if (!listeners.TryGetValue(userid, out listener))
                    {
                        return fail("93", "客户端没有注册消息端口");
                    }
                    using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient(listener.Address.ToString(), listener.Port))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(Utils.encryptMessage(userid, form["message"]));
                        client.GetStream().Write(bytes, 0, bytes.Length);
                    }
                    return ok();
            }
            return fail("404", "not found");
        }

        private JObject login(string userid, NameValueCollection form, IPAddress caller)
        {
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = userid;
            if ("true".Equals(form["isfrommessage"], StringComparison.OrdinalIgnoreCase))
            {
                listeners[userid] = new IPEndPoint(caller, int.Parse(form["listenPort"]));
            }
            JObject answer = ok("token", token);
            answer["userid"] = userid;
            foreach (string key in new[] { "UploadFileMaxSize", "JobServerIP" })
            {
                if (settings[key] != null)
                {
                    answer[key] = settings[key];
                }
            }
            return answer;
        }

        //分片上传：收齐全部分片后合并，等待fileupload按serverNameKey取用.
        private JObject postPart(NameValueCollection form, byte[] file)
        {
            string key = form["serverNameKey"] ?? Guid.NewGuid().ToString("N");
            byte[][] received;
            if (!parts.TryGetValue(key, out received))
            {
                received = parts[key] = new byte[int.Parse(form["fileCount"])][];
            }
            received[int.Parse(form["fileIndex"]) - 1] = file;
            if (received.All(p => p != null))
            {
                joinedFiles[key] = received.SelectMany(p => p).ToArray();
                parts.Remove(key);
            }
            return ok("serverNameKey", key);
        }

        //新作业：上传的文件、分片合并后的文件(serverNameKey)或服务器可读的文件路径(端口共享)，也可以只有属性.
        private JObject upload(string userid, NameValueCollection form, byte[] file)
        {
            string docFileName = form["docFileName"] == null ? null : Uri.UnescapeDataString(form["docFileName"]);
            if (file == null && docFileName != null)
            {
                if (joinedFiles.TryGetValue(docFileName, out file))
                {
                    joinedFiles.Remove(docFileName);
                }
                else if (File.Exists(docFileName))
                {
                    file = File.ReadAllBytes(docFileName);
                }
                else
                {
                    return fail("94", "作业文件不存在：" + docFileName);
                }
            }
            JObject properties;
            try
            {
                properties = JObject.Parse(form["printProperties"] ?? "{}");
            }
            catch (JsonException)
            {
                properties = new JObject { { "text", form["printProperties"] } };
            }
            JObject job = new JObject
            {
                { "id", Guid.NewGuid().ToString("N") }, { "userid", userid },
                { "submittime", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds },
                { "printProperties", properties }, { "defPrinterId", form["defPrinterId"] }, { "docFileName", docFileName }
            };
            if (file != null)
            {
                File.WriteAllBytes(Path.Combine(jobsFolder, job["id"] + ".doc"), gunzip(file));
            }
            File.WriteAllText(Path.Combine(jobsFolder, job["id"] + ".json"), job.ToString());
            jobs.Add(job);
            return ok("jobId", job["id"]);
        }

        private static byte[] gunzip(byte[] data)
        {
            if (data.Length < 2 || data[0] != 0x1f || data[1] != 0x8b)
            {
                return data;
            }
            using (GZipStream gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream plain = new MemoryStream())
            {
                gzip.CopyTo(plain);
                return plain.ToArray();
            }
        }

        private static JObject listed(JObject job)
        {
            JToken properties = job["printProperties"];
            return new JObject
            {
                { "id", job["id"] }, { "name", properties["DocName"] }, { "submittime", job["submittime"] },
                { "pagecount", properties["PageCount"] }, { "duplex", properties["Duplex"] },
                { "color", properties["Color"] }, { "pagesize", properties["PageSize"] }
            };
        }
    }
}
