/*
 * Runs startup in a fixed order and ends the process with a message at the first failure. It
 * chooses the service address, lets ip.dat override the host, and asks GetSoftAttribute for the
 * current version. If the executable's version differs, it hands off to the updater. It then reads
 * the agent and series IDs from User.dat and gets the AUID from the registry or the server. Last,
 * it loads the agent's details into PublicFunc and runs the Login form. The AUID request needs the
 * agent ID, and the Login title needs the series name, so this order must hold.
 */
using System;
using System.IO;
using System.Windows.Forms;
using 软件运行平台.jbSoftRunSell;
using Microsoft.Win32;

namespace 软件运行平台
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
        
            // The flag is fixed at true, so the second pair of addresses is the one used.
            bool SeriesByWeb = true;
            if (!SeriesByWeb)
            {
                PublicFunc.PayUrl = "http://localhost:2175/alipay/Default.aspx?out_trade_no=";
                RequestReturn.SoftWebServicesIP = "http://localhost:3017/Web软件运行平台/Service.asmx";
            }
            else
            {
                PublicFunc.PayUrl = "http://telnovio.example/jbWebServices/pay/Default.aspx?out_trade_no=";
                RequestReturn.SoftWebServicesIP = "http://telnovio.example/jbWebServices/0/Service.asmx";
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            #region 设置服务器IP地址
            try
            {
                // The trimmed first line of ip.dat replaces the default host inside the service
                // address. A missing file or a blank line keeps the default. Any exception here is
                // swallowed, so startup goes on with the address already set.
                string ipPathName = Application.StartupPath + "\\ip.dat";
                if (File.Exists(ipPathName))
                {
                    StreamReader sr = new StreamReader(ipPathName, System.Text.Encoding.Default);
                    // The null check covers an empty file, where ReadLine returns null.
                    PublicFunc.ServerIP = (sr.ReadLine() ?? "").Trim();
                    sr.Close();
                }

                if (PublicFunc.ServerIP.Equals("")) PublicFunc.ServerIP = "telnovio.example";
                RequestReturn.SoftWebServicesIP = RequestReturn.SoftWebServicesIP.Replace("telnovio.example", PublicFunc.ServerIP);
            }
            catch(Exception)
            {
            }
            #endregion

            // Replies use one convention: "0" plus error text, "10" plus failure text, or a
            // two-character code followed by the payload.
            string Result = RequestReturn.SocketCommandRetry("GetSoftAttribute", "0",3);
            if (Result.Substring(0, 1).Equals("0"))
            {
                MessageBox.Show(Result.Substring(1), "访问出错");
                return;
            }
            else if (Result.Substring(0, 2).Equals("10"))
            {
                MessageBox.Show(Result.Substring(2), "执行出错");
                return;
            }
            SoftMsg softmsg = PublicFunc.GetSoftMsg(Result.Substring(2));
            string NowVersion = softmsg.SoftVersion, FileVersion;
            FileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Application.StartupPath + "\\telnovio.exe").FileVersion;
            if (!FileVersion.Equals(NowVersion))
            {
                PublicFunc.SoftDownload("0", "软件运行平台", softmsg, "");
                return;
            }

            try
            {
                //通过读取客服ID文件得到本机的客服ID
                string IDPathName;
                StreamReader sr;
                // Line one of User.dat must hold the agent ID. Line two, the series ID, is
                // optional.
                IDPathName = Application.StartupPath + "\\User.dat";
                if (!File.Exists(IDPathName))
                {
                    MessageBox.Show("软件安装目录下的客服ID文件User.dat不存在，请联系客服获取");
                    return;
                }
                sr = new StreamReader(IDPathName, System.Text.Encoding.Default);//文件以Default方式打开进行读写
                PublicFunc.AgentUserID = sr.ReadLine().Trim();//读第一行
                // Peek returns -1 at the end of the stream, so any greater value means a second
                // line exists.
                if (sr.Peek() > -1) PublicFunc.SeriesID = sr.ReadLine().Trim();//读第二行
                else PublicFunc.SeriesID = "01";//没有第二行时使用默认系列
                sr.Close();
                if (PublicFunc.AgentUserID.Equals(""))
                {
                    MessageBox.Show("请检测软件安装目录下客服ID文件User.dat第一行是否有内容");
                    return;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("读取安装目录下的客服ID文件User.dat时出错" + "\n\n" + e.Message);
                return;
            }

            //获取系统中的AUID
            RegistryKey keyAUID = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\telnovio", true);       
            // When the subkey is missing it is created under Software and then reopened as
            // writable, so the later SetValue can store the AUID.
            if (keyAUID == null)
            {
                keyAUID = Registry.CurrentUser.OpenSubKey("Software", true);
                keyAUID.CreateSubKey("telnovio").Close();
                keyAUID.Close();
                keyAUID = Registry.CurrentUser.OpenSubKey("Software\\telnovio", true);
            }

            // The server is asked for an AUID only once per user profile. The first run stores it
            // and later runs read it back.
            object objAUID = keyAUID.GetValue("AUID");
            if (objAUID == null)
            {
                Result = RequestReturn.SocketCommandRetry("GetAUID", PublicFunc.CreateArgs(PublicFunc.AgentUserID),3);
                if (Result.Substring(0, 1).Equals("0"))
                {
                    MessageBox.Show(Result.Substring(1), "访问出错");
                    return;
                }
                else if (Result.Substring(0, 2).Equals("10"))
                {
                    MessageBox.Show(Result.Substring(2), "登陆失败");
                    return;
                }
                PublicFunc.AUID = Result.Substring(2);
                keyAUID.SetValue("AUID", Result.Substring(2));
            }
            else
            {
                PublicFunc.AUID = objAUID.ToString();
            }
            keyAUID.Close();

            // The agent and series IDs from User.dat select whose contact details and series name
            // are returned.
            Result = RequestReturn.SocketCommandRetry("GetAgentUserMsg", PublicFunc.CreateArgs(PublicFunc.AgentUserID, PublicFunc.SeriesID),3);
            if (Result.Substring(0, 1).Equals("0"))
            {
                MessageBox.Show(Result.Substring(1), "访问出错");
                return;
            }
            else if (Result.Substring(0, 2).Equals("10"))
            {
                MessageBox.Show(Result.Substring(2), "执行出错");
                return;
            }


            // The payload holds six fields, one per line, in fixed order. Only the fifth field has
            // "\r" removed and "{13}" turned into line breaks.
            string[] StrArray = Result.Substring(2).Split('\n');
            PublicFunc.QQID = StrArray[0];
            PublicFunc.Telephone = StrArray[1];
            PublicFunc.TradeMark = StrArray[2];
            PublicFunc.MyWeb = StrArray[3];
            PublicFunc.qqOnline = StrArray[4].Replace("\r", "").Replace("{13}", "\r\n");
            PublicFunc.SeriesName = StrArray[5];

            Login LoginPage = new Login();

            // InitSetup always returns true, so Run always starts. It blocks until the Login form
            // closes.
            if (LoginPage.InitSetup(PublicFunc.AgentUserID, PublicFunc.SeriesID))
            {
                Application.Run(LoginPage);
            }
            
        }
    }
}
