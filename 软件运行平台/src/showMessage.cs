/*
 * Displays a title and a block of text in a multiline, vertically scrolling text box that fills
 * the window. A caller creates ShowMessage, sets Title and Content, and then shows it.
 */
namespace 软件运行平台
{
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Plain text viewer; callers fill it through the write-only Title and Content properties.
    /// </summary>
    public class ShowMessage : Form
    {
        private IContainer components;
        private TextBox txtContent;

        public ShowMessage()
        {
            this.InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.txtContent = new TextBox();
            this.SuspendLayout();
            this.txtContent.Dock = DockStyle.Fill;
            this.txtContent.Location = new Point(0, 0);
            this.txtContent.Multiline = true;
            this.txtContent.Name = "txtContent";
            this.txtContent.ScrollBars = ScrollBars.Vertical;
            this.txtContent.Size = new Size(485, 341);
            this.txtContent.TabIndex = 0;
            this.AutoScaleDimensions = new SizeF(6f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(485, 341);
            this.Controls.Add(this.txtContent);
            this.Name = "ShowMessage";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "这里显示消息的标题";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public string Content
        {
            set
            {
                // The text box is editable, so the user can change what is shown, but nothing
                // reads it back.
                this.txtContent.Text = value;
            }
        }

        public string Title
        {
            set
            {
                // Replaces the placeholder caption set in InitializeComponent.
                this.Text = value;
            }
        }
    }
}
