/*
 * Runs the download behind a small form. A timer tick starts one worker thread, which walks the
 * file list, fetches each entry over HTTP into a temporary ".jb" file under a folder named after
 * the list file, then moves it into PathName. Worker and UI share only the fields below, which
 * each tick reads to refresh the labels and progress bar. Pause, cancel and closing set
 * PublicFunc.UserStop, which the worker checks between files and between blocks. Once FileIndex
 * passes the last entry, the tick removes the temporaries, launches the last listed file and
 * closes the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SoftUpdate
{
    /// <summary>
    /// 下载软件应用程序
    /// </summary>
    public class SoftDownload : System.Windows.Forms.Form
    {
        /// <summary>
        /// True while a worker thread runs. The tick starts a new worker only when this is false,
        /// which is how a resume restarts work.
        /// </summary>
        private bool Downloading = false;
        /// <summary>
        /// Measured in blocks of at most 1 KB per second, so it is roughly KB/s.
        /// </summary>
        private decimal DownSpeed = 0;
        /// <summary>
        /// Fraction from 0 to 1 of the current file. Exactly 1 marks a finished file and makes the
        /// tick show a full bar.
        /// </summary>
        private decimal CompletePercent = 0;
        /// <summary>
        /// Index into PublicFunc.arrDownFile. Only the worker advances it, and reaching the array
        /// length means every file is in place.
        /// </summary>
        private int FileIndex = 0;
        /// <summary>
        /// Last worker error. While it is non-empty, the tick shows it and zeroes the speed.
        /// </summary>
        private string RunErrorStr = "";

        /// <summary>
        /// 初始化
        /// </summary>
        public SoftDownload()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 启动定时器
        /// </summary>
        private void tmrStartDownload_Tick(object sender, EventArgs e)
        {

            // A stop request halts the timer before the worker can be restarted. The worker itself
            // exits at its next UserStop check.
            if (PublicFunc.UserStop)
            {   //用户按暂停与退出之后
                txt下载速度.Text = "0 kb/s";
                //停止计时器
                this.tmrStartDownload.Enabled = false;
                return;
            }
            if (!Downloading)
            {   //启动下载线程
                Downloading = true;
                System.Threading.ThreadStart WorkStart = new System.Threading.ThreadStart(this.WatchDownload);
                System.Threading.Thread Workthread = new System.Threading.Thread(WorkStart);
                Workthread.Priority = System.Threading.ThreadPriority.Normal;
                Workthread.Start();
            }
            //显示正在下载文件
            if (FileIndex < PublicFunc.arrDownFile.Length)
            {
                this.txt正在下载.Text = PublicFunc.arrDownFile[FileIndex].Replace("/", "\\");
            }
            else
            {   //文件下载完成
                //停止定时
                this.tmrStartDownload.Enabled = false;
                try
                {   //删除临时目录
                    System.IO.Directory.Delete(Application.StartupPath + "\\" + (PublicFunc.TextFile.Replace(".txt", "")));
                    //删除文件清单
                    System.IO.File.Delete(Application.StartupPath + "\\" + PublicFunc.TextFile);
                }
                catch (Exception)
                { }
                try
                {   //运行程序
                    System.Diagnostics.Process pr = new System.Diagnostics.Process();
                    // The last list entry is the program started, resolved under PathName, e.g.
                    // last line "app.exe" gives PathName\app.exe.
                    pr.StartInfo.FileName = PublicFunc.PathName + "\\" + PublicFunc.arrDownFile[PublicFunc.arrDownFile.Length - 1];
                    //从其它参数中提取启动参数
                    pr.StartInfo.Arguments = PublicFunc.SoftArguments;
                    pr.Start();
                }
                catch (Exception ex)
                {   //运行出错
                    MessageBox.Show("运行软件\"" + PublicFunc.SoftName + "\"时出错\n\n" + ex.Message);
                }
                this.Close();
            }

            txt显示出错信息.Text = RunErrorStr;
            if (!RunErrorStr.Equals(""))
                DownSpeed = 0;

            // One-based position, e.g. FileIndex 0 of 3 files shows "(1/3)".
            this.lab总体进度.Text = "(" + (FileIndex + 1).ToString() + "/" + PublicFunc.arrDownFile.Length + ")";
            if (CompletePercent == 1)
            {   //更新下载进度
                this.txt下载速度.Text = "0 kb/s(完成)";
                this.pgb下载进度.Value = this.pgb下载进度.Maximum;
            }
            else
            {   //更新下载进度
                // The bar maximum is 1000, so a fraction of 0.4567 shows as 456.
                this.pgb下载进度.Value = (int)(CompletePercent * pgb下载进度.Maximum);
                // Example: 1536 blocks per second shows as 1.5 mb/s.
                if (DownSpeed >= 1024)
                {   //更新下载速度
                    this.txt下载速度.Text = Math.Round((DownSpeed / 1024), 1) + " mb/s";
                }
                else
                {   //更新下载速度
                    this.txt下载速度.Text = Math.Round(DownSpeed, 1) + " kb/s";
                }
            }

        }

        /// <summary>
        /// 暂停与继续下载
        /// </summary>
        private void btn暂停下载_Click(object sender, EventArgs e)
        {
            // The button caption holds the pause state. Resuming re-enables the timer, whose next
            // tick restarts the worker at the same FileIndex.
            if (this.btn暂停下载.Text.Equals("暂停下载"))
            {
                PublicFunc.UserStop = true;
                //停止计时器
                this.tmrStartDownload.Enabled = false;
                this.btn暂停下载.Text = "继续下载";
            }
            else
            {
                PublicFunc.UserStop = false;
                //启动计时器
                this.tmrStartDownload.Enabled = true;
                this.btn暂停下载.Text = "暂停下载";
            }
        }
        //定义为线程过程
        private void WatchDownload()
        {
            // State 1 means the current file must still be fetched; state 2 means it sits in the
            // temp file and must be moved. A failure in either state waits one second and retries
            // that same state with no limit.
            int DownState = 1;
            while (this.FileIndex < PublicFunc.arrDownFile.Length)
            {
                if (PublicFunc.UserStop)
                    break;
                string TempPath;        //定义临时目录
                string DirName;         //目录路径
                string FileName;	    //文件名
                string FilePart;	    //文件路径
                string TempRunStr;      //保存从服务器中下载回来的临时文件

                TempPath = PublicFunc.arrDownFile[FileIndex].Replace("/", "\\");
                int pos = TempPath.LastIndexOf("\\");
                if (pos != -1)
                {
                    TempPath = TempPath.Substring(pos + 1);
                }
                TempPath = Application.StartupPath + "\\" + (PublicFunc.TextFile.Replace(".txt", "")) + "\\" + TempPath;
                TempPath = TempPath + ".jb";
                if (DownState == 1)
                {   //准备下载
                    if (!System.IO.Directory.Exists(Application.StartupPath + "\\" + (PublicFunc.TextFile.Replace(".txt", ""))))
                        System.IO.Directory.CreateDirectory(Application.StartupPath + "\\" + (PublicFunc.TextFile.Replace(".txt", "")));
                    //检查文件,并开始下载
                    TempRunStr = HttpDownload((PublicFunc.DownServer + "/" + PublicFunc.arrDownFile[FileIndex].Replace("\\", "/")), TempPath);
                    // HttpDownload also returns empty when stopped mid-transfer. The stop is
                    // checked again here so that a partial file is not moved.
                    if (TempRunStr.Equals(""))
                    {   //表示文件下载完成
                        if (PublicFunc.UserStop)
                            break;
                        DownState = 2;
                    }
                    else
                    {
                        RunErrorStr = TempRunStr;
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }
                }

                if (DownState == 2)
                {
                    try
                    {   //正确下载
                        if (!System.IO.Directory.Exists(PublicFunc.PathName))
                            System.IO.Directory.CreateDirectory(PublicFunc.PathName);
                        //建立目录
                        int Pos = 0;
                        FilePart = PublicFunc.arrDownFile[FileIndex].Replace("/", "\\");
                        // Creates each parent folder in turn, e.g. "a\b\c.dll" creates PathName\a,
                        // then PathName\a\b. Searching from Pos + 1 skips index 0, so a leading
                        // backslash never yields an empty folder name.
                        while (!PublicFunc.UserStop)
                        {
                            Pos = FilePart.IndexOf(@"\", Pos + 1);
                            if (Pos == -1)
                                break;
                            DirName = FilePart.Substring(0, Pos);
                            DirName = PublicFunc.PathName + "\\" + DirName;
                            if (!System.IO.Directory.Exists(DirName))
                                System.IO.Directory.CreateDirectory(DirName);
                        }
                        //先删除原先文件
                        System.IO.File.Delete(PublicFunc.PathName + "\\" + PublicFunc.arrDownFile[FileIndex].Replace("/", "\\"));
                        //移动文件
                        System.IO.File.Move(TempPath, PublicFunc.PathName + "\\" + PublicFunc.arrDownFile[FileIndex].Replace("/", "\\"));
                        RunErrorStr = "";
                        DownState = 1;
                        // This increment is what the tick watches to detect that all files are
                        // done.
                        FileIndex++;
                    }
                    catch (Exception ex)
                    {
                        RunErrorStr = "更新文件出错：" + ex.Message;
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }
                }
            }
            //指示下载完成
            Downloading = false;
        }

        //StrUrl 为下载文件的url地址，StrFileName为欲保存本地的文件名
        private string HttpDownload(string StrUrl, string StrFileName)
        {
            // Returns an empty string on success or on a stop, and an error message otherwise. It
            // resumes from the length of any existing temp file.
            long StartPos = 0;
            System.IO.FileStream fs = null;
            //首先检查本地文件大小
            try
            {
                if (System.IO.File.Exists(StrFileName))
                {
                    // An existing temp file is a partial download. Its length is the resume
                    // offset, and writing continues at its end.
                    fs = System.IO.File.OpenWrite(StrFileName);
                    StartPos = fs.Length;
                    fs.Seek(StartPos, System.IO.SeekOrigin.Current); //移动文件流中的当前指针 
                }
                else
                {
                    fs = new System.IO.FileStream(StrFileName, System.IO.FileMode.Create);
                    StartPos = 0;
                }
            }
            catch (Exception ex)
            {
                if (fs != null)
                    fs.Close();
                return ex.Message;
            }
            RunErrorStr = "";
            System.Net.HttpWebResponse myrp = null;
            try
            {   //重新开始连接
                System.Net.HttpWebRequest Myrq = null;
                try
                {
                    Myrq = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(StrUrl);
                }
                catch (Exception ex)
                {
                    fs.Close();
                    return ex.Message;
                }
                //发送请求并获取相关回应数据
                try
                {
                    myrp = (System.Net.HttpWebResponse)Myrq.GetResponse();
                }
                catch (Exception ex)
                {
                    fs.Close();
                    return ex.Message;
                }
                // On a resume, the first response is used only for its length. An equal length
                // means the temp file is already complete; a shorter one means the temp file is
                // larger than the server copy, so the temp file is deleted and the caller retries.
                // Otherwise a second request asks for the remainder.
                if (StartPos > 0)
                {
                    //IIS5不支持HTTP1.1的Range属性，导致无法支持断点续传功能
                    if (myrp.ContentLength == StartPos)
                    {   //文件已经下载完成
                        myrp.Close();
                        fs.Close();
                        return "";
                    }
                    else if (myrp.ContentLength < StartPos)
                    {
                        myrp.Close();
                        fs.Close();
                        System.IO.File.Delete(StrFileName);
                        return "当前下载的文件有误，准备重新下载";
                    }

                    myrp.Close();
                    Myrq.Abort();
                    //重新建立
                    try
                    {
                        Myrq = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(StrUrl);
                    }
                    catch (Exception ex)
                    {
                        fs.Close();
                        return ex.Message;
                    }
                    //一定要设置AddRange的值等于本地文件的长度，否则会从文件头开始获取信息
                    Myrq.AddRange((int)StartPos);
                    try
                    {   //重新获得回应
                        myrp = (System.Net.HttpWebResponse)Myrq.GetResponse();
                    }
                    catch (Exception ex)
                    {
                        fs.Close();
                        return ex.Message;
                    }
                    // If the server ignores Range and sends the whole file, the temp file is
                    // truncated and rewritten from the start.
                    if (myrp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                    {   //服务器不支持Range，返回的是整个文件，从头重新写入
                        fs.SetLength(0);
                        StartPos = 0;
                    }
                }

                long startPoint = StartPos; //循环下载时刻StartPos是值是变化着，先保存起来
                // Total size is the bytes still to come plus those on disk, e.g. 600 KB on disk
                // and a 400 KB reply give 1000 KB and a starting fraction of 0.6. An unknown
                // length (-1) skips progress.
                long fileLength = myrp.ContentLength + startPoint;
                if (myrp.ContentLength > 0) //长度未知或为0时不计算进度
                    CompletePercent = (decimal)StartPos / fileLength;
                System.IO.Stream st = myrp.GetResponseStream();
                byte[] by = new byte[1024];
                //显示用时间相关变量
                long TimeOther = System.DateTime.Now.Ticks;//存储当前时间
                int osize = st.Read(by, 0, 1024); //从流中读取1K的字节流
                int blockCount = 0;
                //定位速度
                DownSpeed = 0;

                while (osize > 0)
                {
                    if (PublicFunc.UserStop)
                        break;
                    StartPos = StartPos + osize;
                    blockCount++;
                    //计算速度相关变量
                    decimal dSpeed;
                    long dTimeOther = System.DateTime.Now.Ticks;
                    if ((dTimeOther - TimeOther) >= TimeSpan.TicksPerSecond)
                    {   //计算速度
                        // Blocks since the last update divided by elapsed seconds, e.g. 1500
                        // blocks over 1.5 s gives 1000.
                        dSpeed = (blockCount / decimal.Add((decimal)(dTimeOther - TimeOther - TimeSpan.TicksPerSecond) / TimeSpan.TicksPerSecond, 1));
                        DownSpeed = dSpeed;
                        if (myrp.ContentLength > 0)
                            CompletePercent = (decimal)StartPos / fileLength;
                        TimeOther = System.DateTime.Now.Ticks;
                        blockCount = 0;
                    }
                    // A stop breaks out before this write, so the block just read is dropped. The
                    // next resume starts exactly at the file's length.
                    fs.Write(by, 0, osize);
                    osize = st.Read(by, 0, 1024);
                }
                fs.Close();
                st.Close();
                System.Threading.Thread.Sleep(100);
                // A stop still returns success but leaves CompletePercent below 1, and the partial
                // temp file stays for the resume.
                if (PublicFunc.UserStop)
                    return "";
                else
                    CompletePercent = 1;
                return "";
            }
            catch (Exception ex)
            {
                if (myrp != null)
                    myrp.Close();
                fs.Close();
                return ex.Message;
            }

        }

        /// <summary>
        /// 退出
        /// </summary>
        private void btn取消下载_Click(object sender, EventArgs e)
        {
            //停止计时器
            this.tmrStartDownload.Enabled = false;
            // Closing also fires FormClosing, which sets the flag again.
            PublicFunc.UserStop = true;
            //退出应用程序
            this.Close();

        }
        /// <summary>
        /// 初始化部分显示
        /// </summary>
        private void SoftDownload_Load(object sender, EventArgs e)
        {
            //初始化进度条
            this.pgb下载进度.Maximum = 1000;
            // A maximum of 1000 gives the bar steps of 0.1 percent.
            this.pgb下载进度.Minimum = 0;
            //初始化软件名称
            this.txt软件名称.Text = PublicFunc.SoftName;
        }

        /// <summary>
        /// Every close, including from the title bar, raises UserStop. The worker is a foreground
        /// thread, so the process keeps running until it sees this flag.
        /// </summary>
        private void SoftDownload_FormClosing(object sender, FormClosingEventArgs e)
        {
            this.tmrStartDownload.Enabled = false;
            PublicFunc.UserStop = true;
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ProgressBar pgb下载进度;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox txt正在下载;
        private System.Windows.Forms.TextBox txt软件名称;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button btn暂停下载;
        private System.Windows.Forms.Button btn取消下载;
        private System.Windows.Forms.Label lab总体进度;
        private System.Windows.Forms.Timer tmrStartDownload;
        private System.Windows.Forms.TextBox txt显示出错信息;
        private System.Windows.Forms.TextBox txt下载速度;

        /// <summary>
        /// 清理所有正在使用的资源
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The timer is enabled here with the default interval, so ticks, and with them the
        /// download, begin as soon as the message loop runs.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pgb下载进度 = new System.Windows.Forms.ProgressBar();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.txt正在下载 = new System.Windows.Forms.TextBox();
            this.txt软件名称 = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.btn暂停下载 = new System.Windows.Forms.Button();
            this.btn取消下载 = new System.Windows.Forms.Button();
            this.lab总体进度 = new System.Windows.Forms.Label();
            this.tmrStartDownload = new System.Windows.Forms.Timer(this.components);
            this.txt显示出错信息 = new System.Windows.Forms.TextBox();
            this.txt下载速度 = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // pgb下载进度
            // 
            this.pgb下载进度.Location = new System.Drawing.Point(77, 64);
            this.pgb下载进度.Name = "pgb下载进度";
            this.pgb下载进度.Size = new System.Drawing.Size(233, 17);
            this.pgb下载进度.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(14, 69);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "下载进度：";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(14, 39);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(65, 12);
            this.label3.TabIndex = 1;
            this.label3.Text = "正在下载：";
            // 
            // txt正在下载
            // 
            this.txt正在下载.BackColor = System.Drawing.SystemColors.InactiveBorder;
            this.txt正在下载.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txt正在下载.Location = new System.Drawing.Point(77, 37);
            this.txt正在下载.Name = "txt正在下载";
            this.txt正在下载.Size = new System.Drawing.Size(145, 14);
            this.txt正在下载.TabIndex = 2;
            // 
            // txt软件名称
            // 
            this.txt软件名称.BackColor = System.Drawing.SystemColors.InactiveBorder;
            this.txt软件名称.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txt软件名称.Location = new System.Drawing.Point(77, 12);
            this.txt软件名称.Name = "txt软件名称";
            this.txt软件名称.Size = new System.Drawing.Size(233, 14);
            this.txt软件名称.TabIndex = 2;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(14, 14);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(65, 12);
            this.label4.TabIndex = 1;
            this.label4.Text = "软件名称：";
            // 
            // btn暂停下载
            // 
            this.btn暂停下载.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btn暂停下载.Location = new System.Drawing.Point(330, 12);
            this.btn暂停下载.Name = "btn暂停下载";
            this.btn暂停下载.Size = new System.Drawing.Size(75, 23);
            this.btn暂停下载.TabIndex = 3;
            this.btn暂停下载.Text = "暂停下载";
            this.btn暂停下载.UseVisualStyleBackColor = true;
            this.btn暂停下载.Click += new System.EventHandler(this.btn暂停下载_Click);
            // 
            // btn取消下载
            // 
            this.btn取消下载.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btn取消下载.Location = new System.Drawing.Point(330, 41);
            this.btn取消下载.Name = "btn取消下载";
            this.btn取消下载.Size = new System.Drawing.Size(75, 23);
            this.btn取消下载.TabIndex = 3;
            this.btn取消下载.Text = "取消下载";
            this.btn取消下载.UseVisualStyleBackColor = true;
            this.btn取消下载.Click += new System.EventHandler(this.btn取消下载_Click);
            // 
            // lab总体进度
            // 
            this.lab总体进度.AutoSize = true;
            this.lab总体进度.Location = new System.Drawing.Point(363, 86);
            this.lab总体进度.Name = "lab总体进度";
            this.lab总体进度.Size = new System.Drawing.Size(0, 12);
            this.lab总体进度.TabIndex = 4;
            // 
            // tmrStartDownload
            // 
            this.tmrStartDownload.Enabled = true;
            this.tmrStartDownload.Tick += new System.EventHandler(this.tmrStartDownload_Tick);
            // 
            // txt显示出错信息
            // 
            this.txt显示出错信息.BackColor = System.Drawing.SystemColors.Control;
            this.txt显示出错信息.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txt显示出错信息.ForeColor = System.Drawing.Color.Maroon;
            this.txt显示出错信息.Location = new System.Drawing.Point(16, 87);
            this.txt显示出错信息.Name = "txt显示出错信息";
            this.txt显示出错信息.ReadOnly = true;
            this.txt显示出错信息.Size = new System.Drawing.Size(389, 14);
            this.txt显示出错信息.TabIndex = 5;
            // 
            // txt下载速度
            // 
            this.txt下载速度.BackColor = System.Drawing.SystemColors.Control;
            this.txt下载速度.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txt下载速度.Location = new System.Drawing.Point(228, 37);
            this.txt下载速度.Name = "txt下载速度";
            this.txt下载速度.ReadOnly = true;
            this.txt下载速度.Size = new System.Drawing.Size(82, 14);
            this.txt下载速度.TabIndex = 6;
            // 
            // SoftDownload
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(417, 106);
            this.Controls.Add(this.txt下载速度);
            this.Controls.Add(this.txt显示出错信息);
            this.Controls.Add(this.lab总体进度);
            this.Controls.Add(this.btn取消下载);
            this.Controls.Add(this.btn暂停下载);
            this.Controls.Add(this.txt软件名称);
            this.Controls.Add(this.txt正在下载);
            this.Controls.Add(this.pgb下载进度);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SoftDownload";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "下载软件";
            this.Load += new System.EventHandler(this.SoftDownload_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SoftDownload_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
