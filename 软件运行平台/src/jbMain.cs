/*
 * Runs the main window of a client that talks to a server through text commands.
 * GetLoginUserSoftRunList fetches the user's program list, a memo and whether message polling is
 * on, and fills lvSoftware with each row's ID kept in Tag. Selecting a row calls SelectSoft, which
 * loads the licence end time and prices and shows palBuySoft in place of palMemo. Run or a
 * double-click goes through BeginRunSoft to fetch the program's attributes, and then RunSoft
 * either starts the program or hands it to a download. tmrMessage polls the message count on a
 * worker thread, and isCheckMsg is shared with GetNewMessageCount so that only one query runs at a
 * time.
 */
namespace 软件运行平台
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Main window: lists licensed programs, shows licence expiry and day prices for the selected
    /// one, and launches, downloads or buys it. Server replies are read as "0"+text for an access
    /// error, "10"+text for an execution error, otherwise two prefix characters followed by the
    /// payload.
    /// </summary>
    public class jbMain : Form
    {
        /// <summary>
        /// Shows the unread count as 消息(n) and opens SystemMsg when clicked; it stays hidden unless
        /// the login reply turns polling on.
        /// </summary>
        private LinkLabel llabMessage;
        private IContainer components;
        /// <summary>
        /// Ticks every 60000 ms once enabled, and each tick may start one background count query.
        /// </summary>
        private System.Windows.Forms.Timer tmrMessage;
        /// <summary>
        /// Guards against overlapping message-count queries; set before a query starts and cleared
        /// by GetNewMessageCount once the reply arrives.
        /// </summary>
        private volatile bool isCheckMsg=false;

        /// <summary>
        /// Only builds the controls; lvSoftware stays empty until GetLoginUserSoftRunList runs.
        /// </summary>
        public jbMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sends three commands in order and stops at the first error reply, showing it and
        /// returning false; true means the list was rebuilt. The first checks PublicFunc.UserID,
        /// not the AgentUserID argument. The second loads the shared memo and the third loads the
        /// program rows. Each call passes a retry count of 3 to SocketCommandRetry.
        /// </summary>
        public bool GetLoginUserSoftRunList(string AgentUserID, string SeriesID)
        {
            string s = RequestReturn.SocketCommandRetry("IsAgentUserID", PublicFunc.CreateArgs(PublicFunc.UserID), 3);
            // The "0" test must come before the "10" test, since both start with '0'. Every reply
            // needs at least two characters for these checks.
            if (s.Substring(0, 1).Equals("0"))
            {
                MessageBox.Show(s.Substring(1), "访问出错");
                return false;
            }
            if (s.Substring(0, 2).Equals("10"))
            {
                MessageBox.Show(s.Substring(2), "执行出错");
                return false;
            }
            // A payload of exactly "1" turns on message polling. The first count is fetched here
            // on the UI thread, then every 60 s by tmrMessage.
            if (s.Substring(2).Equals("1"))
            {
                this.llabMessage.Visible = true;
                this.tmrMessage.Enabled = true;
                // This placeholder stays until GetNewMessageCount writes a count or 消息(Err).
                this.llabMessage.Text = "消息(…)";

                // Set before the synchronous call so a timer tick cannot start a second query
                // meanwhile.
                this.isCheckMsg = true;
                this.GetNewMessageCount();
            }
            else
            {
                // Any other payload stops polling and hides the link, so a later call can turn a
                // running poll back off.
                this.tmrMessage.Enabled = false;
                this.llabMessage.Visible = false;
            }

            // The memo request always sends "0", whatever program is selected.
            s = RequestReturn.SocketCommandRetry("GetSoftMemo", PublicFunc.CreateArgs("0"), 3);
            if (s.Substring(0, 1).Equals("0"))
            {
                MessageBox.Show(s.Substring(1), "访问出错");
                return false;
            }
            else if (s.Substring(0, 2).Equals("10"))
            {
                MessageBox.Show(s.Substring(2), "执行出错");
                return false;
            }
            else
            {
                // Strip CR first, then turn each "{13}" marker into CRLF, so the inserted CRs
                // survive. Example: "a\r{13}b" becomes "a\r\nb".
                this.txtMemo.Text = s.Substring(2).Replace("\r", "").Replace("{13}", "\r\n");
            }

            // The caller's AgentUserID and SeriesID are sent together with the logged-in UserID.
            s = RequestReturn.SocketCommandRetry("GetLoginUserSoftRunList", PublicFunc.CreateArgs(AgentUserID, SeriesID, PublicFunc.UserID), 3);
            if (s.Substring(0, 1).Equals("0"))
            {
                MessageBox.Show(s.Substring(1), "访问出错");
                return false;
            }
            if (s.Substring(0, 2).Equals("10"))
            {
                MessageBox.Show(s.Substring(2), "执行出错");
                return false;
            }
            // One row per '\n', fields split by tab: ID, name, licence status. Every row needs at
            // least three fields; empty rows are skipped. The ID is kept in Tag for later commands.
            string[] rows = s.Substring(2).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The list is rebuilt from scratch on each call, and BeginUpdate/EndUpdate hold back
            // redraws while the rows are added.
            this.lvSoftware.Items.Clear();
            this.lvSoftware.BeginUpdate();
            for (int i = 0; i < rows.Length; i++)
            {
                string[] fields = rows[i].Split('\t');
                // Field 1 goes in the name column (columnHeader1) and field 2 in the licence
                // column (columnHeader2).
                ListViewItem item = this.lvSoftware.Items.Add(fields[1]);
                item.SubItems.Add(fields[2]);
                item.Tag = fields[0];
            }
            this.lvSoftware.EndUpdate();
            return true;
        }

        private void RunSoft(string SoftID, string SoftName, SoftMsg sm)
        {
            // Arguments are space-separated, so spaces inside each value become "<jb>" to keep it
            // one argument. Example: "a b" becomes "a<jb>b". A fixed host name inside WebServiceIP
            // is replaced with PublicFunc.ServerIP.
            string soft_args = PublicFunc.UserID.Replace(" ", "<jb>") + " " + sm.SoftVersion.Replace(" ", "<jb>") + " " + PublicFunc.LoginSerial.Replace(" ", "<jb>") + " " + PublicFunc.AUID.Replace(" ", "<jb>")
                + " " + sm.WebServiceIP.Replace(" ", "<jb>").Replace("telnovio.net", PublicFunc.ServerIP) + " " + SoftName.Replace(" ", "<jb>");
            string startFile = sm.StartFile;
            // Paths are joined with a literal backslash, which is the Windows separator.
            string softDir = Application.StartupPath + @"\" + SoftID;
            string softPath = softDir + @"\" + startFile;
            // SoftID and StartFile come from the server. Anything whose resolved path leaves the
            // startup folder, or the program's own folder, is refused.
            if (!IsInsideFolder(Application.StartupPath, softDir) || !IsInsideFolder(softDir, softPath))
            {
                MessageBox.Show("运行软件\"" + SoftName + "\"时出错\n\n启动文件路径无效");
                return;
            }
            bool needDownload = false;
            if (!File.Exists(softPath))
            {
                needDownload = true;
            }
            else
            {
                // FileVersion can be null for a file without a version resource; Equals then
                // returns false and the program is downloaded.
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(softPath);
                if (!sm.SoftVersion.Equals(versionInfo.FileVersion))
                {
                    needDownload = true;
                }
                else
                {
                    try
                    {
                        // The process is started without waiting for it, and the Process object is
                        // not kept.
                        Process process = new Process();
                        process.StartInfo.FileName = softPath;
                        process.StartInfo.Arguments = soft_args;
                        process.Start();
                    }
                    catch (Exception exception)
                    {
                        MessageBox.Show("运行软件\"" + SoftName + "\"时出错\n\n" + exception.Message);
                    }
                    // Returns whether or not the start succeeded, so a failed launch never falls
                    // through to the download.
                    return;
                }
            }

            // This is reached only when needDownload is true, because the launch branch always
            // returns.
            if (needDownload)
            {
                // The download gets the same argument string that a direct launch would use.
                PublicFunc.SoftDownload(SoftID, SoftName, sm, soft_args);
                return;
            }
        }

        /// <summary>
        /// True only when path resolves strictly below baseDir. The appended separator stops
        /// "C:\App" from matching "C:\AppX\..."; the base folder itself does not match. Case is
        /// ignored as on Windows. Any path GetFullPath rejects counts as outside.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            // Example: with baseDir "C:\App", the path "C:\App\5\a.exe" passes, while
            // "C:\App\..\x.exe" resolves to "C:\x.exe" and fails.
            try
            {
                // The trim comes first, so a base folder given with a trailing separator does not
                // end up with two.
                string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts Url as the process file name; any exception is shown in a message box rather than
        /// thrown.
        /// </summary>
        private void OpenWebFile(string Url)
        {
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = Url;
                p.Start();
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "出错");
            }
        }

        
        private Button btnChangePassword;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader4;
        private ColumnHeader columnHeader5;
        private Panel palBuySoft;
        private Panel palMemo;
        private LinkLabel llabBuySoft;
        private Button btnRun;
        private Label label1;
        private LinkLabel llabSoftMemo;
        /// <summary>
        /// Holds the price rows for the selected program, with days as the item text and price in
        /// SubItems[1]; PublicFunc.GetUserBuySoftPriceMsg fills it.
        /// </summary>
        private ListView lvSoftPrice;
        /// <summary>
        /// Holds the program rows; each Tag is the server's program ID as a string, which
        /// SelectSoft parses as an int.
        /// </summary>
        private ListView lvSoftware;
        /// <summary>
        /// Shows the licence end-time text exactly as the server returns it.
        /// </summary>
        private TextBox txtAccredit;
        private TextBox txtAgentMsgMemo;

        #region 界面布局设计模块
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the program list on the left, with palBuySoft (end time, Run, prices, links) or
        /// palMemo on the right. tmrWebRefresh starts enabled, while tmrMessage stays off until the
        /// login reply enables polling.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.llabSoftMemo = new LinkLabel();
            this.btnChangePassword = new Button();
            this.txtAgentMsgMemo = new TextBox();
            this.lvSoftware = new ListView();
            this.columnHeader1 = new ColumnHeader();
            this.columnHeader2 = new ColumnHeader();
            this.imgList = new ImageList(this.components);
            this.lvSoftPrice = new ListView();
            this.columnHeader4 = new ColumnHeader();
            this.columnHeader5 = new ColumnHeader();
            this.llabBuySoft = new LinkLabel();
            this.label1 = new Label();
            this.txtAccredit = new TextBox();
            this.btnRun = new Button();
            this.palBuySoft = new Panel();
            this.webQQ = new WebBrowser();
            this.palMemo = new Panel();
            this.txtMemo = new RichTextBox();
            this.tmrWebRefresh = new System.Windows.Forms.Timer(this.components);
            this.llabMessage = new System.Windows.Forms.LinkLabel();
            this.tmrMessage = new System.Windows.Forms.Timer(this.components);
            this.palBuySoft.SuspendLayout();
            this.palMemo.SuspendLayout();
            this.SuspendLayout();

            //llabMessage
            this.llabMessage.AutoSize = true;
            this.llabMessage.Location = new System.Drawing.Point(78, 9);
            this.llabMessage.Name = "llabMessage";
            this.llabMessage.Size = new System.Drawing.Size(59, 12);
            this.llabMessage.TabIndex = 30;
            this.llabMessage.TabStop = true;
            this.llabMessage.Text = "消息(999)";
            this.llabMessage.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llabMessage_LinkClicked);

            //tmrMessage
            this.tmrMessage.Interval = 60000;
            this.tmrMessage.Tick += new System.EventHandler(this.tmrMessage_Tick);

            this.llabSoftMemo.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.llabSoftMemo.AutoSize = true;
            this.llabSoftMemo.LinkColor = Color.Blue;
            this.llabSoftMemo.Location = new Point(6, 9);
            this.llabSoftMemo.Name = "llabSoftMemo";
            this.llabSoftMemo.Size = new Size(53, 12);
            this.llabSoftMemo.TabIndex = 5;
            this.llabSoftMemo.TabStop = true;
            this.llabSoftMemo.Text = "软件说明";
            this.llabSoftMemo.LinkClicked += new LinkLabelLinkClickedEventHandler(this.llabSoftMemo_LinkClicked);

            this.btnChangePassword.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnChangePassword.FlatStyle = FlatStyle.Popup;
            this.btnChangePassword.Location = new Point(368, 212);
            this.btnChangePassword.Name = "btnChangePassword";
            this.btnChangePassword.Size = new Size(65, 21);
            this.btnChangePassword.TabIndex = 7;
            this.btnChangePassword.Text = "修改密码";
            this.btnChangePassword.UseVisualStyleBackColor = true;
            this.btnChangePassword.Click += new EventHandler(this.btnChangePassword_Click);

            this.txtAgentMsgMemo.BackColor = Color.White;
            this.txtAgentMsgMemo.BorderStyle = BorderStyle.None;
            this.txtAgentMsgMemo.Font = new Font("宋体", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
            this.txtAgentMsgMemo.ForeColor = Color.FromArgb(128, 64, 64);
            this.txtAgentMsgMemo.Location = new Point(3, 215);
            this.txtAgentMsgMemo.Name = "txtAgentMsgMemo";
            this.txtAgentMsgMemo.ReadOnly = true;
            this.txtAgentMsgMemo.Size = new Size(364, 16);
            this.txtAgentMsgMemo.TabIndex = 13;
            this.lvSoftware.Columns.AddRange(new ColumnHeader[] { this.columnHeader1, this.columnHeader2 });
            this.lvSoftware.FullRowSelect = true;
            this.lvSoftware.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.lvSoftware.HideSelection = false;
            this.lvSoftware.Location = new Point(0, 0);
            this.lvSoftware.MultiSelect = false;
            this.lvSoftware.Name = "lvSoftware";
            this.lvSoftware.Size = new Size(296, 210);
            this.lvSoftware.SmallImageList = this.imgList;
            this.lvSoftware.TabIndex = 14;
            this.lvSoftware.UseCompatibleStateImageBehavior = false;
            this.lvSoftware.View = View.Details;
            this.lvSoftware.SelectedIndexChanged += new EventHandler(this.lvSoftware_SelectedIndexChanged);

            this.lvSoftware.DoubleClick += new EventHandler(this.lvSoftware_DoubleClick);

            this.columnHeader1.Text = "软件名称";
            this.columnHeader1.Width = 210;
            this.columnHeader2.Text = "授权情况";
            this.columnHeader2.Width = 63;
            this.imgList.ColorDepth = ColorDepth.Depth8Bit;
            this.imgList.ImageSize = new Size(1, 15);
            this.imgList.TransparentColor = Color.Transparent;
            this.lvSoftPrice.Columns.AddRange(new ColumnHeader[] { this.columnHeader4, this.columnHeader5 });
            this.lvSoftPrice.FullRowSelect = true;
            this.lvSoftPrice.HideSelection = false;
            this.lvSoftPrice.Location = new Point(8, 97);
            this.lvSoftPrice.MultiSelect = false;
            this.lvSoftPrice.Name = "lvSoftPrice";
            this.lvSoftPrice.Size = new Size(123, 90);
            this.lvSoftPrice.TabIndex = 16;
            this.lvSoftPrice.UseCompatibleStateImageBehavior = false;
            this.lvSoftPrice.View = View.Details;
            this.columnHeader4.Text = "天数";
            this.columnHeader4.Width = 50;
            this.columnHeader5.Text = "价格(元)";
            this.columnHeader5.TextAlign = HorizontalAlignment.Right;
            this.columnHeader5.Width = 65;
            this.llabBuySoft.AutoSize = true;
            this.llabBuySoft.Font = new Font("宋体", 9f, FontStyle.Bold, GraphicsUnit.Point, 134);
            this.llabBuySoft.LinkColor = Color.Maroon;
            this.llabBuySoft.Location = new Point(6, 191);
            this.llabBuySoft.Name = "llabBuySoft";
            this.llabBuySoft.Size = new Size(57, 12);
            this.llabBuySoft.TabIndex = 17;
            this.llabBuySoft.TabStop = true;
            this.llabBuySoft.Text = "购买软件";
            this.llabBuySoft.LinkClicked += new LinkLabelLinkClickedEventHandler(this.llabBuySoft_LinkClicked);
            this.label1.AutoSize = true;
            this.label1.Location = new Point(6, 28);
            this.label1.Name = "label1";
            this.label1.Size = new Size(65, 12);
            this.label1.TabIndex = 15;
            this.label1.Text = "授权期限：";
            this.txtAccredit.BackColor = Color.White;
            this.txtAccredit.ForeColor = Color.FromArgb(64, 64, 64);
            this.txtAccredit.Location = new Point(8, 43);
            this.txtAccredit.Name = "txtAccredit";
            this.txtAccredit.ReadOnly = true;
            this.txtAccredit.Size = new Size(121, 21);
            this.txtAccredit.TabIndex = 18;
            this.txtAccredit.Text = "未授权，请购买软件！";

            //btnRun
            this.btnRun.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnRun.AutoSize = true;
            this.btnRun.FlatStyle = FlatStyle.Popup;
            this.btnRun.Font = new Font("宋体", 9f, FontStyle.Bold, GraphicsUnit.Point, 134);
            this.btnRun.ForeColor = Color.Maroon;
            this.btnRun.Location = new Point(8, 69);
            this.btnRun.Name = "btnRun";
            this.btnRun.Size = new Size(48, 22);
            this.btnRun.TabIndex = 7;
            this.btnRun.Text = "运 行";
            this.btnRun.UseVisualStyleBackColor = true;
            this.btnRun.Click += new EventHandler(this.btnRun_Click);
            this.palBuySoft.Controls.Add(this.llabMessage);
            this.palBuySoft.Controls.Add(this.llabBuySoft);
            this.palBuySoft.Controls.Add(this.label1);
            this.palBuySoft.Controls.Add(this.txtAccredit);
            this.palBuySoft.Controls.Add(this.lvSoftPrice);
            this.palBuySoft.Controls.Add(this.btnRun);
            this.palBuySoft.Controls.Add(this.llabSoftMemo);
            this.palBuySoft.Controls.Add(this.webQQ);
            this.palBuySoft.Location = new Point(297, 0);
            this.palBuySoft.Name = "palBuySoft";
            this.palBuySoft.Size = new Size(137, 210);
            this.palBuySoft.TabIndex = 19;
            this.webQQ.Location = new System.Drawing.Point(47, 55);
            this.webQQ.MinimumSize = new System.Drawing.Size(20, 20);
            this.webQQ.Name = "webQQ";
            this.webQQ.ScrollBarsEnabled = false;
            this.webQQ.Size = new System.Drawing.Size(90, 43);
            this.webQQ.TabIndex = 29;
            this.palMemo.Controls.Add(this.txtMemo);
            this.palMemo.Location = new Point(154, 9);
            this.palMemo.Name = "palMemo";
            this.palMemo.Size = new Size(137, 210);
            this.palMemo.TabIndex = 19;
            this.txtMemo.BackColor = Color.White;
            this.txtMemo.BorderStyle = BorderStyle.None;
            this.txtMemo.Dock = DockStyle.Fill;
            this.txtMemo.ForeColor = Color.FromArgb(128, 64, 64);
            this.txtMemo.Location = new Point(0, 0);
            this.txtMemo.Name = "txtMemo";
            this.txtMemo.ReadOnly = true;
            this.txtMemo.ScrollBars = RichTextBoxScrollBars.None;
            this.txtMemo.Size = new Size(137, 210);
            this.txtMemo.TabIndex = 0;
            this.txtMemo.Text = "";
            this.tmrWebRefresh.Enabled = true;
            this.tmrWebRefresh.Interval = 60000;
            this.tmrWebRefresh.Tick += new EventHandler(this.tmrWebRefresh_Tick);
            this.AutoScaleDimensions = new SizeF(6f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(434, 234);
            this.Controls.Add(this.palMemo);
            this.Controls.Add(this.txtAgentMsgMemo);
            this.Controls.Add(this.palBuySoft);
            this.Controls.Add(this.lvSoftware);
            this.Controls.Add(this.btnChangePassword);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "jbMain";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "软件运行平台";
            this.Load += new EventHandler(this.jbMain_Load);
            this.palBuySoft.ResumeLayout(false);
            this.palBuySoft.PerformLayout();
            this.palMemo.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        /// <summary>
        /// Sends ChangePassword only when the modal dialog's OK flag is set, and ignores the
        /// payload of a successful reply. A "0" reply is shown as a run error and a "10" reply as a
        /// failed change.
        /// </summary>
        private void btnChangePassword_Click(object sender, EventArgs e)
        {
            ChangePassword changePassword = new ChangePassword();
            changePassword.ShowDialog();
            if (changePassword.OK)
            {
                string s = RequestReturn.SocketCommandRetry("ChangePassword", PublicFunc.CreateArgs(PublicFunc.UserID, changePassword.Args), 3);
                if (s.Substring(0, 1).Equals("0"))
                {
                    MessageBox.Show(s.Substring(1), "运行出错");
                }
                else if (s.Substring(0, 2).Equals("10"))
                {
                    MessageBox.Show(s.Substring(2), "修改密码失败");
                }
                else
                {
                    MessageBox.Show("密码修改成功");
                }
            }
        }

        private void btnRun_Click(object sender, EventArgs e)
        {
            // Needs a selected program row.
            ListViewItem item = this.lvSoftware.SelectedItems[0];
            string SoftID = item.Tag.ToString();
            string SoftName = item.Text;
            // This follows the same path as a double-click on the list.
            this.BeginRunSoft(SoftName, SoftID);
        }

        /// <summary>
        /// The parameter order is name then ID, the reverse of RunSoft's. An error reply only shows
        /// a message, and nothing is run.
        /// </summary>
        private void BeginRunSoft(string SoftName, string SoftID)
        {
            // Unlike the other commands, the ID is sent as-is rather than through CreateArgs.
            string s = RequestReturn.SocketCommandRetry("GetSoftAttribute", SoftID, 3);
            if (s.Substring(0, 1).Equals("0"))
            {
                MessageBox.Show(s.Substring(1), "访问出错");
            }
            else if (s.Substring(0, 2).Equals("10"))
            {
                MessageBox.Show(s.Substring(2), "执行出错");
            }
            else
            {
                // GetSoftMsg turns the payload into the SoftMsg whose StartFile, SoftVersion and
                // WebServiceIP fields RunSoft reads.
                SoftMsg sm = PublicFunc.GetSoftMsg(s.Substring(2));
                this.RunSoft(SoftID, SoftName, sm);
            }
        }

        private void llabBuySoft_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string soft_days = "", pay_price = "", out_trade_no = "";
            // The dialog is created before the checks but is shown only after an order is placed
            // or when soft_days is empty.
            BuySoft buySoft = new BuySoft();
            // An empty price list exits silently. Otherwise SelectSoft has already preselected the
            // last price row.
            if (this.lvSoftPrice.Items.Count == 0)
            {
                return;
            }
            if (this.lvSoftPrice.SelectedItems.Count == 0)
            {
                MessageBox.Show("请选择购买“天数”");
                return;
            }
            ListViewItem item = this.lvSoftPrice.SelectedItems[0];
            soft_days = item.Text;
            pay_price = item.SubItems[1].Text;
            // An empty day count skips the order and opens the dialog without a trade number.
            if (!soft_days.Equals(""))
            {
                // The buy panel is only visible while a program is selected, so a row exists here.
                ListViewItem softItem = this.lvSoftware.SelectedItems[0];
                string SoftID = softItem.Tag.ToString();
                string SoftName = softItem.Text;
                // The arguments go in this order: series, program ID, name, days, price, agent,
                // user, AUID.
                string s = RequestReturn.SocketCommandRetry("UserBuySoft", PublicFunc.CreateArgs(PublicFunc.SeriesID, SoftID, SoftName, soft_days, pay_price, PublicFunc.AgentUserID, PublicFunc.UserID, PublicFunc.AUID), 3);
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
                // The payload after the two prefix characters is taken as the trade number.
                out_trade_no = s.Substring(2);

                // OpenYN is false while the trade number is loaded and true only for showing the
                // dialog. A false return from ShowOut_Trade_No cancels the purchase.
                buySoft.OpenYN = false;
                if (!buySoft.ShowOut_Trade_No(out_trade_no))
                {
                    return;
                }
            }

            buySoft.OpenYN = true;
            buySoft.ShowDialog();
        }

        /// <summary>
        /// Fills the banner line, the window title and the QQ web view from PublicFunc values, and
        /// starts with the memo panel in the right-hand slot.
        /// </summary>
        private void jbMain_Load(object sender, EventArgs e)
        {
            string qqid;
            string tel;
            // An empty QQ number or phone is left out of the banner.
            if(PublicFunc.QQID.Equals(""))
            {
                qqid = "";
            }
            else
            {
                qqid = "  客服QQ:" + PublicFunc.QQID;
            }
            if (PublicFunc.Telephone.Equals(""))
            {
                tel = "";
            }
            else
            {
                tel = "  手机:" + PublicFunc.Telephone;
            }
            // Example: QQID "12345" with an empty phone gives TradeMark followed by "
            // 客服QQ:12345".
            this.txtAgentMsgMemo.Text = PublicFunc.TradeMark + qqid + tel;  
            this.Text = PublicFunc.SeriesName;           
            this.webQQ.DocumentText = PublicFunc.qqOnline;

            this.palBuySoft.Visible = false;
            // palMemo takes palBuySoft's place; SelectSoft shows exactly one of the two.
            this.palMemo.Top = this.palBuySoft.Top;
            // The extra 2 pixels set the memo just right of the buy panel's left edge.
            this.palMemo.Left = this.palBuySoft.Left+2;
        }

        /// <summary>
        /// Refreshes the right-hand side for the current selection. With no selection it shows
        /// palMemo; otherwise it asks for the licence end time, reloads the prices and shows
        /// palBuySoft.
        /// </summary>
        private void SelectSoft()
        {
            if (lvSoftware.SelectedItems.Count == 0)
            {
                this.palBuySoft.Visible = false;
                this.palMemo.Visible = true;
                return;
            }
                
            // Tag must parse as an int.
            int SoftID = int.Parse(this.lvSoftware.SelectedItems[0].Tag.ToString());
            string s;
            // Only IDs 1 and 365 are queried within the current series; all others use an empty
            // series.
            if (SoftID == 1 || SoftID == 365)
            {
                s = RequestReturn.SocketCommandRetry("GetUserSoftAccreditEndTime", PublicFunc.CreateArgs(PublicFunc.SeriesID, SoftID.ToString(), PublicFunc.UserID), 3);
            }
            else
            {
                s = RequestReturn.SocketCommandRetry("GetUserSoftAccreditEndTime", PublicFunc.CreateArgs("", SoftID.ToString(), PublicFunc.UserID), 3);
            }
            // On an error reply the panels keep their previous visibility and contents.
            if (s.Substring(0, 1).Equals("0"))
            {
                MessageBox.Show(s.Substring(1), "访问出错");
            }
            else if (s.Substring(0, 2).Equals("10"))
            {
                MessageBox.Show(s.Substring(2), "执行出错");
            }
            else
            {
                this.txtAccredit.Text = s.Substring(2);

                if (SoftID == 1 || SoftID == 365)
                {
                    // The price query follows the same series rule as the end-time query above.
                    PublicFunc.GetUserBuySoftPriceMsg(this.lvSoftPrice, PublicFunc.SeriesID, SoftID);
                }
                else
                {
                    PublicFunc.GetUserBuySoftPriceMsg(this.lvSoftPrice, "", SoftID);
                }
                if (this.lvSoftPrice.Items.Count > 0)
                {
                    this.lvSoftPrice.Items[this.lvSoftPrice.Items.Count - 1].Selected = true;
                }
                this.palBuySoft.Visible = true;
                this.palMemo.Visible = false;
            }
        }

        /// <summary>
        /// Runs on every selection change, including deselection, so the panels follow the list.
        /// </summary>
        private void lvSoftware_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.SelectSoft();
        }

        /// <summary>
        /// Needs a selected row. The memo dialog opens modally over this window only when
        /// LoadSoftMemo reports success.
        /// </summary>
        private void llabSoftMemo_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ListViewItem item = this.lvSoftware.SelectedItems[0];
            string SoftID = item.Tag.ToString();
            SoftMemo memo = new SoftMemo();
            if (memo.LoadSoftMemo(SoftID))
            {
                memo.ShowDialog(this);
            }
        }

        /// <summary>
        /// Shows the HTML in PublicFunc.qqOnline, which tmrWebRefresh assigns again every 60 s.
        /// </summary>
        private WebBrowser webQQ;
        private System.Windows.Forms.Timer tmrWebRefresh;
        private ImageList imgList;
        private RichTextBox txtMemo;

        /// <summary>
        /// Reassigns the current PublicFunc.qqOnline value each minute, so the page is rendered
        /// again.
        /// </summary>
        private void tmrWebRefresh_Tick(object sender, EventArgs e)
        {
            this.webQQ.DocumentText = PublicFunc.qqOnline;
        }

        private void tmrMessage_Tick(object sender, EventArgs e)
        {
            // Skips the tick while a query is still pending, so slow replies never stack threads.
            if (!this.isCheckMsg)
            {
                this.isCheckMsg = true;
                //写进线程
                ThreadStart threadDelegate = new ThreadStart(this.GetNewMessageCount);
                // Each query gets a new low-priority thread, so the socket call never blocks the
                // UI; the thread is not tracked or joined.
                Thread thread = new Thread(threadDelegate);
                thread.Priority = ThreadPriority.Lowest;
                thread.Start();   
            }
        }

        /// <summary>
        /// Runs on the UI thread from GetLoginUserSoftRunList and on a worker thread from the
        /// timer; llabMessage is always written on the UI thread.
        /// </summary>
        private void GetNewMessageCount()
        {          
            // Makes a single attempt; the next tick retries.
            string s = RequestReturn.SocketCommandRetry("GetNewMessageCount", PublicFunc.CreateArgs(PublicFunc.UserID), 1);
            // Cleared as soon as the reply is in, before parsing, so the next tick may query
            // again.
            this.isCheckMsg = false;  
            // Both error prefixes give the same 消息(Err) text, and the error detail is dropped.
            string text;
            if (s.Substring(0, 1).Equals("0"))
            {
                text = "消息(Err)";
            }
            else if (s.Substring(0, 2).Equals("10"))
            {
                text = "消息(Err)";
            }
            else
            {                
                // Example: the reply "xx3" shows 消息(3).
                text = "消息(" + s.Substring(2) + ")";
            }
            // From the worker thread the label update is posted with BeginInvoke, so this method
            // returns without waiting for the UI.
            if (this.InvokeRequired)
                this.BeginInvoke(new MethodInvoker(delegate { this.llabMessage.Text = text; }));
            else
                this.llabMessage.Text = text;
        }

        /// <summary>
        /// Opens the message list without a modal dialog, and only when LoadMessage succeeds.
        /// </summary>
        private void llabMessage_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            SystemMsg systemMsg = new SystemMsg();
            if (systemMsg.LoadMessage())
            {
                systemMsg.Show();
            }
        }

        /// <summary>
        /// A double-click with no row selected does nothing; otherwise it follows the same path as
        /// the Run button.
        /// </summary>
        private void lvSoftware_DoubleClick(object sender, EventArgs e)
        {
            if (lvSoftware.SelectedItems.Count == 0)
            {
                return;
            }
            ListViewItem item = this.lvSoftware.SelectedItems[0];
            string SoftID = item.Tag.ToString();
            string SoftName = item.Text;
            this.BeginRunSoft(SoftName, SoftID);
        }
    }
}
