/*
 * Signs a user in and hands the session on to the next window. The form sends the typed user name
 * and password, with the agent ID, the series ID and the AUID, as a UserLogin command. It reads
 * the reply by its leading code. On success it stores the user ID and login serial in PublicFunc,
 * hides itself and closes when jbMain closes.
 */
namespace 软件运行平台
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Start form: logs the user in with UserLogin, then opens jbMain filled by
    /// GetLoginUserSoftRunList, and closes when jbMain does.
    /// </summary>
    public class Login : Form
    {
        /// <summary>
        /// Set by InitSetup and empty until then. Both go into the UserLogin arguments, so
        /// InitSetup must run before the button is used.
        /// </summary>
        private string AgentUserID = "";
        private string SeriesID = "";
        private Label label1;
        private Label label2;
        private TextBox txtUserID;
        private TextBox txtPassword;
        private Button btnLogin;
        private Button btnExit;

        public Login()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Also puts the series name in the title. It always returns true.
        /// </summary>
        public bool InitSetup(string AgentUserID, string SeriesID)
        {
            this.AgentUserID = AgentUserID;
            this.SeriesID = SeriesID;
            this.Text = PublicFunc.SeriesName + " - 用户登录";
            return true;
        }

        private void btnLogin_Click(object sender, EventArgs e)
        {
            string UserID = this.txtUserID.Text.Trim();
            // The user name is trimmed but the password is sent as typed. A reply starting "0" is
            // an access error with text from index 1. A reply starting "10" is a refusal with text
            // from index 2. Any other reply carries the login serial from index 2.
            string s = RequestReturn.SocketCommandRetry("UserLogin", PublicFunc.CreateArgs(this.AgentUserID, this.SeriesID, UserID, this.txtPassword.Text, PublicFunc.AUID), 3);
            if (s.Substring(0, 1).Equals("0"))
            {
                MessageBox.Show(s.Substring(1), "访问出错");
                return;
            }
            if (s.Substring(0, 2).Equals("10"))
            {
                MessageBox.Show(s.Substring(2), "登录失败");
                return;
            }
            // These are stored before jbMain is built and asked for its list. If that list fails,
            // they stay set and the login form stays open.
            PublicFunc.UserID = UserID;
            PublicFunc.LoginSerial = s.Substring(2);
            jbMain main = new jbMain();
            if (!main.GetLoginUserSoftRunList(this.AgentUserID, this.SeriesID))
            {
                main.Dispose();
                return;
            }
            // Application.Run was started on this form, so closing the hidden form ends the
            // message loop and the program.
            main.FormClosed += delegate { this.Close(); };
            this.Hide();
            main.Show();
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.txtUserID = new TextBox();
            this.txtPassword = new TextBox();
            this.btnLogin = new Button();
            this.btnExit = new Button();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new Point(20, 23);
            this.label1.Text = "用户名：";
            this.label2.AutoSize = true;
            this.label2.Location = new Point(20, 53);
            this.label2.Text = "密  码：";
            this.txtUserID.Location = new Point(80, 20);
            this.txtUserID.Name = "txtUserID";
            this.txtUserID.Size = new Size(150, 21);
            this.txtUserID.TabIndex = 0;
            this.txtPassword.Location = new Point(80, 50);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new Size(150, 21);
            this.txtPassword.TabIndex = 1;
            this.btnLogin.FlatStyle = FlatStyle.Popup;
            this.btnLogin.Location = new Point(80, 85);
            this.btnLogin.Name = "btnLogin";
            this.btnLogin.Size = new Size(70, 23);
            this.btnLogin.TabIndex = 2;
            this.btnLogin.Text = "登 录";
            this.btnLogin.Click += new EventHandler(this.btnLogin_Click);
            this.btnExit.FlatStyle = FlatStyle.Popup;
            this.btnExit.Location = new Point(160, 85);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new Size(70, 23);
            this.btnExit.TabIndex = 3;
            this.btnExit.Text = "退 出";
            this.btnExit.Click += new EventHandler(this.btnExit_Click);
            this.AcceptButton = this.btnLogin;
            this.AutoScaleDimensions = new SizeF(6f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(260, 125);
            this.Controls.AddRange(new Control[] { this.label1, this.label2, this.txtUserID, this.txtPassword, this.btnLogin, this.btnExit });
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Login";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "用户登录";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
