/*
 * Writes the client's logs through log4net, configured from log4net.config in
 * ClientCommon.localPath. Each write re-reads that file with XmlConfigurator.Configure and then
 * picks a named logger, so config edits take effect on the next write; every call overwrites the
 * one static mylog field. Without the config file, WriteLog and WriteErrorLogSException append to
 * text files in TEMP and the other writers drop the message. In the try-wrapped writers, a failure
 * while logging goes to printhub-central-err.log in TEMP.
 */
using log4net;
using log4net.Config;
using System;
using System.IO;
using System.Text;

namespace sydenor.printhub.notify
{
    /// <summary>
    /// 日志记录类
    /// </summary>
    public class LogHelper
    {

        static log4net.ILog mylog = null;

        public static void WriteLog(string info)
        {
            WriteLog(info, null);
        }

        /// <summary>
        /// With the config file, logs to SystemInfo at Info level with the exception attached;
        /// without it, appends only the text and the exception's stack trace, not its message, to
        /// printhub-central-info.log.
        /// </summary>
        public static void WriteLog(string info, Exception se)
        {
            try
            {
                string path = ClientCommon.localPath + @"\log4net.config";
                if (File.Exists(path))
                {

                    //如果文件存在。
                    FileInfo fileInfo = new FileInfo(path);
                    XmlConfigurator.Configure(fileInfo);
                    mylog = LogManager.GetLogger("SystemInfo");
                    if (se == null)
                    {
                        mylog.Info(info);
                    }
                    else
                    {
                        mylog.Info(info, se);
                    }
                }else{

                //写临时文件.
                    StreamWriter sw = File.AppendText(Environment.GetEnvironmentVariable("TEMP") + "\\printhub-central-info.log");
                    sw.WriteLine(info+(se==null?"":se.StackTrace));
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                //还是写入临时文件.
                StreamWriter sw = File.AppendText(Environment.GetEnvironmentVariable("TEMP") + "\\printhub-central-err.log");
                sw.WriteLine(ex.Message);
                sw.Close();
            }
        }

        /// <summary>
        /// Logs to InfoFile; an Exception is attached as such, and any other object is appended to
        /// the text through ToString.
        /// </summary>
        public static void WriteObjLog(string info, object obj)
        {
            try
            {
                string path = ClientCommon.localPath + @"\log4net.config";

                if (File.Exists(path))
                {

                    //如果文件存在。
                    FileInfo fileInfo = new FileInfo(path);
                    XmlConfigurator.Configure(fileInfo);
                    mylog = LogManager.GetLogger("InfoFile");
                    if (obj == null)
                    {
                        mylog.Info(info);
                    }
                    else if (obj is Exception)
                        mylog.Info(info, (Exception)obj);
                    else
                        mylog.Info(info + obj);
                }
            }
            catch (Exception ex)
            {
                //还是写入临时文件.
                StreamWriter sw = File.AppendText(Environment.GetEnvironmentVariable("TEMP") + "\\printhub-central-err.log");
                sw.WriteLine(ex.Message);
                sw.Close();
            }
        }

        /// <summary>
        /// Logs to ERRORFILE at Error level.
        /// </summary>
        public static void WriteLogError(string error)
        {

            try
            {
                string path = ClientCommon.localPath + @"\log4net.config";

                if (File.Exists(path))
                {
                    //如果文件存在。
                    FileInfo fileInfo = new FileInfo(path);
                    XmlConfigurator.Configure(fileInfo);
                    mylog = LogManager.GetLogger("ERRORFILE");
                    mylog.Error(error);
                }
            }
            catch (Exception ex)
            {
                //还是写入临时文件.
                StreamWriter sw = File.AppendText(Environment.GetEnvironmentVariable("TEMP") + "\\printhub-central-err.log");
                sw.WriteLine(ex.Message);
                sw.Close();
            }
        }



        /// <summary>
        /// Set by getMyConsoleLog the first time the config file is found; while the file is
        /// missing it stays null and the lookup runs again on the next call.
        /// </summary>
        static log4net.ILog consolelog = null;
        /// <summary>
        /// 提供给文件使用.
        /// </summary>
        private static  ILog getMyConsoleLog()
        {
            if (consolelog == null)
            {
                string path = ClientCommon.localPath + @"\log4net.config";

                if (File.Exists(path))
                {

                    //如果文件存在。
                    FileInfo fileInfo = new FileInfo(path);
                    XmlConfigurator.Configure(fileInfo);
                   consolelog = LogManager.GetLogger("ConsoleLog");
                }
            }
            return consolelog;
        }

        /// <summary>
        /// Has no try, so a configuration or logging failure reaches the caller.
        /// </summary>
        public static void WriteDebug(string info, Exception ex)
        {
            string path = ClientCommon.localPath + @"\log4net.config";

            if (File.Exists(path))
            {

                //如果文件存在。
                FileInfo fileInfo = new FileInfo(path);
                XmlConfigurator.Configure(fileInfo);
                mylog = LogManager.GetLogger("SystemDebug");

                mylog.Debug(info, ex);
            }
        }

        /// <summary>
        /// 错误日志
        /// </summary>
        /// <param name="info"></param>
        /// <param name="se"></param>
        public static void WriteErrorLogSException(string info, Exception se)
        {
            string path = ClientCommon.localPath + @"\log4net.config";

            if (File.Exists(path))
            {
                //如果文件存在。
                FileInfo fileInfo = new FileInfo(path);
                XmlConfigurator.Configure(fileInfo);
                mylog = LogManager.GetLogger("ERRORFILE");
                mylog.Error(info, se);
            }
            else
            {
                // This fallback reads se.Message, so se must not be null here, and write errors
                // reach the caller.
                StreamWriter sw = File.AppendText(Environment.GetEnvironmentVariable("TEMP") + "\\printhub-central-err.log");
                sw.WriteLine(info + se.Message + " " + exception2Str(se, ""));
                sw.Close();
            }
        }

        /// <summary>
        /// 将多层嵌套的异常封装到一个要输出的字符串中
        /// </summary>
        /// <param name="e">传入的异常对象</param>
        /// <param name="info">附加信息</param>
        /// <returns>要输出的字符串</returns>
        public static string exception2Str(Exception e, string info)
        {
            // Recurses into InnerException first, so the innermost exception comes first: for A
            // wrapping B the text is B's message, a newline, B's stack, then A's message, a
            // newline and A's stack.
            StringBuilder text = new StringBuilder();
            if (e.InnerException != null)
            {
                text.Append(exception2Str(e.InnerException, ""));
            }
           
            text.Append(e.Message);
            text.Append(Environment.NewLine);
            text.Append(e.StackTrace);
            return text.ToString();
        }


    }
}
