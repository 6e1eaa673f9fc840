/*
 * Holds the session values that startup and login fill in, plus helpers the forms share.
 * CreateArgs builds tab-joined command arguments. GetSoftMsg parses a version reply.
 * GetUserBuySoftPriceMsg fills a price list. SoftDownload writes a file list and starts the
 * external updater.
 */
namespace 软件运行平台
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;

    /// <summary>
    /// 公共函数处理库
    /// </summary>
    public class PublicFunc
    {
        //定义全局变量*begin
        public static string PayUrl = "";
        /// <summary>
        /// The host read from ip.dat, or the default host when that is blank.
        /// </summary>
        public static string ServerIP = "";
        public static string AgentUserID = "";
        public static string SeriesID = "";
        /// <summary>
        /// Per-profile ID, read from the registry or returned by GetAUID. It is sent with every
        /// UserLogin.
        /// </summary>
        public static string AUID = "";
        public static string QQID = "";
        public static string Telephone = "";
        public static string TradeMark = "";
        public static string MyWeb = "";
        public static string qqOnline = "";
        public static string SeriesName = "";
        public static string UserID = "";
        /// <summary>
        /// The part of the UserLogin reply after its two-character code.
        /// </summary>
        public static string LoginSerial = "";
        //定义全局变量*end

        /// <summary>
        /// 用制表符连接命令参数
        /// </summary>
        public static string CreateArgs(params string[] values)
        {
            // For example, CreateArgs("01", "5", "u") gives "01\t5\tu". With no values it gives an
            // empty string.
            return string.Join("\t", values);
        }

        /// <summary>
        /// 解析GetSoftAttribute的返回：版本、启动文件、WebService地址、下载地址，其后每行一个下载文件
        /// </summary>
        public static SoftMsg GetSoftMsg(string s)
        {
            // The first four lines are required, and the rest become DownFiles. For example, the
            // lines "1.0", "a.exe", "ws", "srv", "f1" give DownFiles = {"f1"}. With exactly four
            // lines the array is empty.
            string[] lines = s.Replace("\r", "").Split('\n');
            SoftMsg sm = new SoftMsg();
            sm.SoftVersion = lines[0];
            sm.StartFile = lines[1];
            sm.WebServiceIP = lines[2];
            sm.DownServer = lines[3];
            sm.DownFiles = new string[lines.Length - 4];
            Array.Copy(lines, 4, sm.DownFiles, 0, sm.DownFiles.Length);
            return sm;
        }

        /// <summary>
        /// 取得软件的购买天数与价格
        /// </summary>
        public static void GetUserBuySoftPriceMsg(ListView lvSoftPrice, string SeriesID, int SoftID)
        {
            lvSoftPrice.Items.Clear();
            // The global UserID is sent, so this belongs after login. The list is cleared first,
            // so it stays empty if the reply is an error.
            string s = RequestReturn.SocketCommandRetry("GetUserBuySoftPriceMsg", CreateArgs(SeriesID, SoftID.ToString(), UserID), 3);
            if (s.Substring(0, 1).Equals("0"))
            {
                MessageBox.Show(s.Substring(1), "访问出错");
                return;
            }
            else if (s.Substring(0, 2).Equals("10"))
            {
                MessageBox.Show(s.Substring(2), "执行出错");
                return;
            }
            // Blank rows are skipped. Each remaining row splits on tabs: the first field fills the
            // main column and the second fills a subitem.
            foreach (string row in s.Substring(2).Replace("\r", "").Split('\n'))
            {
                if (row.Equals(""))
                    continue;
                string[] fields = row.Split('\t');
                lvSoftPrice.Items.Add(fields[0]).SubItems.Add(fields[1]);
            }
        }

        /// <summary>
        /// 写下载清单，启动SoftUpdate.exe下载软件，下载完成后由它带参数启动软件
        /// </summary>
        public static void SoftDownload(string SoftID, string SoftName, SoftMsg sm, string args)
        {
            // Path.Combine, not "\\": Mono reads a backslash in a command line as an escape.
            string PathName = SoftID.Equals("0") ? Application.StartupPath : Path.Combine(Application.StartupPath, SoftID);
            // The list file name carries the SoftID, e.g. "SoftDown0.txt" for the platform itself.
            // It is always written to the startup directory, whatever PathName is.
            string TextFile = "SoftDown" + SoftID + ".txt";
            try
            {
                File.WriteAllLines(Application.StartupPath + "\\" + TextFile, sm.DownFiles);
                Process process = new Process();
                process.StartInfo.FileName = Application.StartupPath + "\\SoftUpdate.exe";
                // Spaces in the server, path and name become "<jb>" so each stays one
                // space-separated token. The list file name and args are passed as they are.
                // TrimEnd drops the trailing space when args is empty.
                process.StartInfo.Arguments = (sm.DownServer.Replace(" ", "<jb>") + " " + PathName.Replace(" ", "<jb>") + " " + SoftName.Replace(" ", "<jb>") + " " + TextFile + " " + args).TrimEnd();
                // Returns once the process has started. It does not wait for the download.
                process.Start();
            }
            catch (Exception exception)
            {
                MessageBox.Show("下载软件\"" + SoftName + "\"时出错\n\n" + exception.Message);
            }
        }
    }
}
