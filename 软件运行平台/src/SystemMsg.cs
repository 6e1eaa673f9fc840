/*
 * Loads the logged-in user's messages through GetMessageList into a title-and-date list. Each
 * message body is kept in the item's Tag. Double-clicking a row opens that body in its own
 * ShowMessage window. LoadMessage is meant to run, and return true, before the form is shown.
 */
namespace 软件运行平台
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// The user's messages from GetMessageList; a double-click opens one in ShowMessage.
    /// </summary>
    public class SystemMsg : Form
    {
        private ListView lvMessage;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;

        public SystemMsg()
        {
            this.InitializeComponent();
        }

        public bool LoadMessage()
        {
            string s = RequestReturn.SocketCommandRetry("GetMessageList", PublicFunc.CreateArgs(PublicFunc.UserID), 3);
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
            // The list is cleared only after a good reply, so a failed reload keeps the old rows.
            this.lvMessage.Items.Clear();
            foreach (string row in s.Substring(2).Replace("\r", "").Split('\n'))
            {
                if (row.Equals(""))
                    continue;
                // Title, date, content.
                string[] fields = row.Split('\t');
                // Only the title and date are shown as columns. The body, with "{13}" turned into
                // line breaks, rides in Tag for the double-click.
                ListViewItem item = this.lvMessage.Items.Add(fields[0]);
                item.SubItems.Add(fields[1]);
                item.Tag = fields[2].Replace("{13}", "\r\n");
            }
            return true;
        }

        private void lvMessage_DoubleClick(object sender, EventArgs e)
        {
            // MultiSelect is off, so at most one item can be selected. A double-click on empty
            // space does nothing.
            if (this.lvMessage.SelectedItems.Count == 0)
                return;
            ListViewItem item = this.lvMessage.SelectedItems[0];
            ShowMessage message = new ShowMessage();
            message.Title = item.Text;
            message.Content = item.Tag.ToString();
            message.Show();
        }

        private void InitializeComponent()
        {
            this.lvMessage = new ListView();
            this.columnHeader1 = new ColumnHeader();
            this.columnHeader2 = new ColumnHeader();
            this.SuspendLayout();
            this.columnHeader1.Text = "标题";
            this.columnHeader1.Width = 250;
            this.columnHeader2.Text = "日期";
            this.columnHeader2.Width = 100;
            this.lvMessage.Columns.AddRange(new ColumnHeader[] { this.columnHeader1, this.columnHeader2 });
            this.lvMessage.Dock = DockStyle.Fill;
            this.lvMessage.FullRowSelect = true;
            this.lvMessage.HideSelection = false;
            this.lvMessage.MultiSelect = false;
            this.lvMessage.Name = "lvMessage";
            this.lvMessage.View = View.Details;
            this.lvMessage.DoubleClick += new EventHandler(this.lvMessage_DoubleClick);
            this.AutoScaleDimensions = new SizeF(6f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(380, 220);
            this.Controls.Add(this.lvMessage);
            this.Name = "SystemMsg";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "系统消息";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
