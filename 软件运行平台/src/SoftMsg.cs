namespace 软件运行平台
{
    /// <summary>
    /// A program's attributes as GetSoftAttribute gives them.
    /// </summary>
    public class SoftMsg
    {
        public string SoftVersion = "";
        public string StartFile = "";
        public string WebServiceIP = "";
        /// <summary>
        /// URL prefix that SoftUpdate downloads the files from.
        /// </summary>
        public string DownServer = "";
        /// <summary>
        /// Relative paths to download, the start file last.
        /// </summary>
        public string[] DownFiles = new string[0];
    }
}
