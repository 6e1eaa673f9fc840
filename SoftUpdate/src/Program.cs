/*
 * Reads four required command-line values into the shared PublicFunc fields and joins any further
 * arguments with spaces to form the launch arguments. Each of the first four values has every
 * "<jb>" token turned into a space. Main then loads the download list from the startup folder and
 * only after that opens the download form. A missing argument, or a list file that is missing,
 * unreadable or empty, ends the process without showing the form.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace SoftUpdate
{
    /// <summary>
    /// 下载软件应用程序
    /// </summary>
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            //获取参数数量    **begin
            if (args.Length < 4)
                return;
            //获取下载服务器地址
            PublicFunc.DownServer = args[0].Replace("<jb>", " ");
            //获取程序目录
            PublicFunc.PathName = args[1].Replace("<jb>", " ");
            //获取软件名称
            PublicFunc.SoftName = args[2].Replace("<jb>", " ");
            //获取文件下载清单
            PublicFunc.TextFile = args[3].Replace("<jb>", " ");
            //获取软件参数
            PublicFunc.SoftArguments = "";
            // Example: extra arguments "-a" and "b" give SoftArguments "-a b". With exactly four
            // arguments it stays empty.
            for (int i = 4; i < args.Length; i++)
            {
                if (PublicFunc.SoftArguments.Equals(""))
                    PublicFunc.SoftArguments = args[i];
                else
                    PublicFunc.SoftArguments = PublicFunc.SoftArguments + " " + args[i];
            }
            //获取参数数量    **end

            //读取下载文件    **begin
            try
            {
                string TempTextFileName = Application.StartupPath + "\\" + PublicFunc.TextFile;
                if (!File.Exists(TempTextFileName))
                {
                    MessageBox.Show("软件更新目录下的文件下载清单不存在");
                    return;
                }
                StreamReader sr = new StreamReader(TempTextFileName);
                string TempTxtStr = sr.ReadToEnd();
                sr.Close();
                if (TempTxtStr.Equals(""))
                    return;
                // Carriage returns are dropped and the text trimmed, so splitting on '\n' yields
                // one relative path per line with no trailing empty entry. The last line is the
                // program launched at the end.
                TempTxtStr = TempTxtStr.Replace("\r", "").Trim();
                PublicFunc.arrDownFile = TempTxtStr.Split('\n');
            }
            catch (Exception)
            {
                MessageBox.Show("从更新目录下读取文件下载清单失败");
                return;
            }
            //读取下载文件    **end

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SoftUpdate.SoftDownload());
        }
    }
}
