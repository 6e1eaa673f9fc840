/*
 * A dialog that collects the old and the new password. Only OK fills Args and sets OK to true;
 * Cancel closes the dialog and leaves both at their defaults.
 */
namespace 软件运行平台
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Asks for the old and the new password; after OK, Args holds them for the ChangePassword
    /// command.
    /// </summary>
    public class ChangePassword : Form
    {
        public bool OK = false;
        public string Args = "";
        private Label label1;
        private Label label2;
        private TextBox txtOldPassword;
        private TextBox txtNewPassword;
        private Button btnOK;
        private Button btnCancel;

        public ChangePassword()
        {
            this.InitializeComponent();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // CreateArgs takes the old password first and the new one second. In the server's
            // ChangePassword, these are the two values read after the user ID.
            this.Args = PublicFunc.CreateArgs(this.txtOldPassword.Text, this.txtNewPassword.Text);
            this.OK = true;
            this.Close();
        }

        /// <summary>
        /// Cancel closes the dialog with OK still false and Args still empty, so the caller can
        /// tell that nothing was entered.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.txtOldPassword = new TextBox();
            this.txtNewPassword = new TextBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new Point(20, 23);
            this.label1.Text = "原密码：";
            this.label2.AutoSize = true;
            this.label2.Location = new Point(20, 53);
            this.label2.Text = "新密码：";
            this.txtOldPassword.Location = new Point(80, 20);
            this.txtOldPassword.Name = "txtOldPassword";
            this.txtOldPassword.PasswordChar = '*';
            this.txtOldPassword.Size = new Size(150, 21);
            this.txtOldPassword.TabIndex = 0;
            this.txtNewPassword.Location = new Point(80, 50);
            this.txtNewPassword.Name = "txtNewPassword";
            this.txtNewPassword.PasswordChar = '*';
            this.txtNewPassword.Size = new Size(150, 21);
            this.txtNewPassword.TabIndex = 1;
            this.btnOK.FlatStyle = FlatStyle.Popup;
            this.btnOK.Location = new Point(80, 85);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(70, 23);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "确 定";
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.FlatStyle = FlatStyle.Popup;
            this.btnCancel.Location = new Point(160, 85);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(70, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "取 消";
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new SizeF(6f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(260, 125);
            this.Controls.AddRange(new Control[] { this.label1, this.label2, this.txtOldPassword, this.txtNewPassword, this.btnOK, this.btnCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ChangePassword";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "修改密码";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
