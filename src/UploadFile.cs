/*
 * Uploads a print job file and reports the outcome to the user. upload connects through the shared
 * Login instance and reads the job file path and print parameters from configuration. It then
 * either moves the file into a dated shared folder, or gzip-compresses it through uploadPrintFile,
 * which uses splitFile to cut it into parts and posts each part when the server sets a size limit.
 * The result then goes to login.UploadJob. Failures and, for cloud clients, success are reported
 * through sendMessage, which sends either over the shared-port channel on Login or over TCP to a
 * separate notification process.
 */
namespace sydenor.printhub.notify
{
    using System;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;

    using ICSharpCode.SharpZipLib.GZip;

    public class UploadFile
    {
        /// <summary>
        /// Shared singleton; upload calls connectServer on it before any of the other Login calls
        /// below.
        /// </summary>
        private Login login = Login.Instance;

        /// <summary>
        /// Read once when the object is built, from the Config section with default "false".
        /// sendMessage compares it only with the exact strings "true" and "false", so any other
        /// value sends nothing. upload instead checks ClientCommon.portShared, a separately held
        /// value.
        /// </summary>
        public String portShared = ClientCommon.ReadIniData("PortShared", "false", ClientCommon.sConfigFile, "Config");


        /// <summary>
        /// Routes msg by portShared. With "true", only forced messages go to
        /// login.sendShareMessage. With "false", the notification process is checked, and launched
        /// if absent, and the message goes over TCP. Example: upload's connect failure passes
        /// isForce=false and uploadSucc=false, so under port sharing nothing is sent; otherwise it
        /// is sent only if the notifier was already running.
        /// </summary>
        public void sendMessage(String msg, bool isForce = true, bool uploadSucc = true)
        {
            LogHelper.WriteLog("portshared : " + portShared);
            if (portShared == "true" && isForce)
            {
                login.sendShareMessage(msg);
            } 
            else if(portShared == "false")
            {
                // 检查消息通知进程是否已启动
                bool isNotifyStart = Utils.notificationIsStarted(Application.StartupPath, uploadSucc);
                // 如果上传成功， 则每次都开启通知窗口
                // 如果上传失败， 如果有消息通知窗口， 则开启窗口， 如果没消息通知窗口， 则不弹窗
                if (uploadSucc || (isNotifyStart && !uploadSucc)) {
                // notificationIsStarted returns false when it had to launch the process. So a
                // failed upload's message is not sent in that case, although the notifier is
                // started with upload=true. A successful upload's message is sent after the
                // 3-second wait.
                try
                {
                    TcpClient.sendMessage(msg);
                }
                catch (Exception e)
                {
                    // TCP send errors are only logged, so a failed notification never changes
                    // upload's return value.
                    LogHelper.WriteLog("发送消息失败," + e.Message);
                }
                }
            }
        }

        /// <summary>
        /// Returns true only when UploadJob accepted the job. Each early exit reports through
        /// sendMessage first. Any exception thrown in the try block is caught, reported and turned
        /// into false.
        /// </summary>
        public bool upload()
        {
            Router.Instance.resetCurrentNode();
            // 上传成功返回true, 否则返回false
            bool uploadSucc = false;
            LogHelper.WriteLog("开始上传文件");
            // The connection is checked before any file handling, so on failure the job file is
            // left where it is.
            if (!login.connectServer())
            {
                LogHelper.WriteLog("连接服务器失败," + login.errMsg);
                // 发送连接服务器失败的状态
                sendMessage(Login.PREFIX_LOGIN_ERROR + login.errMsg, false, false);
                return false;
            }

            try
            {
                // 获取打印参数
                String printParamStr = ClientCommon.GetPrintPram("false");
                LogHelper.WriteLog(printParamStr);
                
                String localFile = ClientCommon.ReadIniData("RawPath", "", ClientCommon.sPrintArgument, "PrintInfo");
                LogHelper.WriteLog("文件路径：" + localFile);
                //检查打印文件是否存在
                if (!File.Exists(localFile))
                {
                    LogHelper.WriteLog("上传文件不存在");
                    sendMessage(String.Format(ClientRes.err_job, ClientRes.jobfile_not_exist));
                    return false;
                }
                
                String errMsg;
                bool isMove = false;
                // Shared-port mode with a document root: the job is moved, not copied, into
                // today's folder under DocRootPath under a GUID name, and isMove stays false. If
                // Move throws, the outer catch reports it.
                if (ClientCommon.portShared  == "true" && !String.IsNullOrEmpty(ClientCommon.DocRootPath)) {
                    String sharedFilePath = Utils.getDocDir(ClientCommon.DocRootPath) + "\\" +  Guid.NewGuid().ToString() + ".ps";
                    LogHelper.WriteLog("作业名称 : " + sharedFilePath);
                    File.Move(localFile, sharedFilePath);
                    LogHelper.WriteLog("作业成功move : " + sharedFilePath);
                    localFile = sharedFilePath;
                } else {
                    // 文件选择压缩或者拆分
                    String uploadFile = uploadPrintFile(localFile, out errMsg);
                    // uploadPrintFile signals failure through errMsg, not its return value, which
                    // is null after a failed split.
                    if (!String.IsNullOrEmpty(errMsg))
                    {
                        String errorLog = String.Format(ClientRes.err_job, errMsg);
                        LogHelper.WriteLog(errorLog);
                        sendMessage(errorLog);
                        return false;
                    }
                    // isMove is true only when the returned value names an existing local file, as
                    // the compressed zip does when no split happened. After a split, the value is
                    // the serverNameKey from the last posted part.
                    localFile    = uploadFile;
                    isMove = File.Exists(localFile);
                }
              
                LogHelper.WriteLog("文件上传服务器," + localFile);
                // 上传打印文件 
                errMsg = login.UploadJob(localFile, printParamStr, isMove);
                // 如果errMsg != null, 上传文件出现错误
                if (errMsg != null) 
                {
                    String errorLog = String.Format(ClientRes.err_job, errMsg);
                    LogHelper.WriteLog(errorLog);
                    sendMessage(errorLog);
                    return false;
                }
                
                LogHelper.WriteLog("您的打印作业上传成功！");
                // CloudClient is re-read on each upload. Success is announced only when it is
                // "true", while failures are announced regardless.
                String cloudclient = ClientCommon.ReadIniData("CloudClient", "false", ClientCommon.sConfigFile, "Config");
                if (cloudclient == "true")
                {
                    sendMessage(ClientRes.upload_succ);
                }
                uploadSucc = true;

            }
            catch (Exception ex)
            {
                // Catches whatever escapes the steps above, including File.Move and the
                // compression and split inside uploadPrintFile.
                sendMessage(String.Format(ClientRes.err_job, ex.Message));
                LogHelper.WriteLog("发送文件异常！" + ex.Message + " \nSTACK\n" + ex.StackTrace);
            }
            return uploadSucc;

        }

        /// <summary>
        /// Compresses the job into a GUID-named .zip under RootDir\tmp and deletes the original.
        /// With no size limit it returns the zip path. With a limit it splits the zip, posts the
        /// parts in order and returns the serverNameKey from the last post, or null with errMsg set
        /// if a part fails. The zip and parts are deleted either way.
        /// </summary>
        private string uploadPrintFile(String localFile, out String errMsg)
        {
            errMsg = "";

            // Created if missing, since File.Create below needs the directory to exist.
            string tmpDir = ClientCommon.RootDir + "\\tmp";
            if (!Directory.Exists(tmpDir))
            {
                Directory.CreateDirectory(tmpDir);
            }

            String zipFilePath = tmpDir + "\\" + Guid.NewGuid().ToString() + ".zip";
            // 压缩文件
            GZip.Compress(File.OpenRead(localFile), File.Create(zipFilePath), true, 512, 6);
            File.Delete(localFile);
            LogHelper.WriteLog("文件压缩后：" + zipFilePath);

            // 获取配置文件的上限文件大小, 0 表示不限制
            int maxFileSize = login.getUploadFileMaxSize();

            // 需要拆分文件
            if (maxFileSize > 0)
            {
                // 分割文件
                string[] files = splitFile(zipFilePath, maxFileSize);
                // 上传分割文件
                String serverNameKey = null;
                // Reused and cleared for each part. Part 1 carries only fileCount and fileIndex;
                // each later part also carries the serverNameKey returned by the previous post.
                // Example with 3 parts: indexes 1, 2 and 3, with the key added for 2 and 3.
                NameValueCollection param = new NameValueCollection();
                for (int i = 0; i < files.Length; i++)
                {
                    string file = files[i];

                    param.Clear();
                    param.Add("fileCount", files.Length + "");
                    param.Add("fileIndex", (i + 1) + "");
                    if (serverNameKey != null)
                    {
                        param.Add("serverNameKey", serverNameKey);
                    }

                    errMsg = login.PostPrintFile(file, param, out serverNameKey);
                    if (!String.IsNullOrEmpty(errMsg))
                    {
                        // Stops at the first failed part; later parts are not sent but are still
                        // deleted below.
                        break;
                    }
                }

                // 删除临时文件
                File.Delete(zipFilePath);
                // When the zip was within the limit, files holds only the zip path, already
                // deleted above; File.Delete does not throw for a file that no longer exists.
                for (int i = 0; i < files.Length; i++)
                {
                    File.Delete(files[i]);
                }

                if (!String.IsNullOrEmpty(errMsg))
                {
                    // 存在分片上传错误
                    return null;
                }

                return serverNameKey;
            }

            // No limit: the compressed file itself is uploaded, and upload sets isMove because the
            // file exists.
            return zipFilePath;
        }

        /// <summary>
        /// 拆分文件
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="splitFileSize">每个部分的大小（字节）</param>
        /// <returns>拆分的部分的绝对路径</returns>
        private string[] splitFile(string filePath, int splitFileSize)
        {
            // Parts are named <zip>.part.1, .part.2 and so on. Example: splitFileSize 2500 and a
            // 6000-byte file give cutNum 2 and remainder 1000, so 3 parts. In part 1, two reads of
            // 1024 bring finishSize to 2048, bufferSize drops to the 452 left, and the third read
            // reaches 2500 and ends the part. Part 2 repeats this. Part 3 asks for 1024, gets
            // 1000, and that short read ends both loops.
            var fileInfo = new FileInfo(filePath);

            // A file within the limit is not copied; the caller posts the zip itself as a single
            // part.
            if (fileInfo.Length <= splitFileSize)
            {
                return new string[] { filePath };
            }

            // 临时文件路径
            var tmpFileName = filePath + ".part.{0}";
            // 切割次数
            int cutNum = (int)(fileInfo.Length / splitFileSize);
            // 除最后一次全部切割后剩余大小
            int remainder = (int)fileInfo.Length % splitFileSize;

            // One extra slot for a partial last part. A length that is an exact multiple gives
            // exactly cutNum parts, the last ending on finishSize == splitFileSize.
            var res = new string[remainder > 0 ? cutNum + 1 : cutNum];

            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            using (var binaryReader = new BinaryReader(fileStream))
            {
                int fileCount = 1;
                bool isBroken = false;
                while (isBroken == false && fileCount <= res.Length)
                {
                    string tmpFilePath = string.Format(tmpFileName, fileCount);
                    res[fileCount - 1] = tmpFilePath;

                    // Reset to 1024 for each part, since the previous part may have shrunk it to
                    // fit its end.
                    int bufferSize = 1024;
                    byte[] buff;
                    int finishSize = 0;
                    // 创建文件片段流，准备向本地目录写文件片段
                    using (var nextFile = new FileStream(tmpFilePath, FileMode.Create))
                    using (var fileWriter = new BinaryWriter(nextFile))
                    {
                        //读文件片段流，并循环写入到文件片段流
                        while (true)
                        {
                            buff = binaryReader.ReadBytes(bufferSize);
                            fileWriter.Write(buff);

                            //读取的块大小小于设置的块大小，则表示已读到文件结尾
                            if (buff.Length < bufferSize)
                            {
                                // A short read means the source is exhausted. Those bytes are
                                // already written, and isBroken also stops the outer loop, so no
                                // empty part is created.
                                isBroken = true;
                            }
                            if (isBroken == true)
                            {
                                break;
                            }

                            finishSize += buff.Length;
                            //继续读之前要判断，以保证最后读出来的块大小是最原始的大小
                            if (finishSize < splitFileSize)
                            {
                                // Shrinks the next read to what the part still lacks, so the part
                                // ends exactly at splitFileSize.
                                if ((splitFileSize - finishSize) < bufferSize)
                                {
                                    bufferSize = splitFileSize - finishSize;
                                }

                            }
                            else if (finishSize == splitFileSize)
                            {
                                break;
                            }
                        }
                    }
                    
                    fileCount++;
                }
            }

            return res;
        }
    }

}
