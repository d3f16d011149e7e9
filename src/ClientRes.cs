/*
 * Fixed Chinese texts shown to the user; err_job carries a {0} slot for composite formatting.
 */
namespace sydenor.printhub.notify
{
    /// <summary>
    /// 界面提示文字.
    /// </summary>
    public static class ClientRes
    {
        public static readonly string err_job = "作业上传失败：{0}";
        public static readonly string jobfile_not_exist = "作业文件不存在";
        public static readonly string upload_succ = "您的打印作业上传成功！";
    }
}
