using log4net;

namespace sydenor.printhub.notify
{
    public static class LogHelper
    {
        private static ILog log = log4net.LogManager.GetLogger(typeof(LogHelper));

        public static void WriteLog(string msg)
        {
            if (msg != null && log.IsInfoEnabled)
            {
                log.Info(msg);
            }
        }

        public static void WriteLogError(string msg)
        {
            if (msg != null && log.IsInfoEnabled)
            {
                log.Error(msg);
            }
        }
    }
}
