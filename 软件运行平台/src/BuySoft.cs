/*
 * Shows an order's trade number and builds the payment address by appending that number to
 * PublicFunc.PayUrl.
 */
namespace 软件运行平台
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Shows an order's trade number and its payment address, PublicFunc.PayUrl plus the number.
    /// The payment itself is the server's billing page, not part of this program.
    /// </summary>
    public class BuySoft : Form
    {
        public bool OpenYN = false;
        private Label label1;
        private Label label2;
        private TextBox txtTradeNo;
        private TextBox txtPayUrl;

        public BuySoft()
        {
            this.InitializeComponent();
        }

        public bool ShowOut_Trade_No(string out_trade_no)
        {
            // An empty trade number returns false and leaves both boxes unchanged. Any other
            // number fills both boxes and returns true.
            if (out_trade_no.Equals(""))
                return false;
            this.txtTradeNo.Text = out_trade_no;
            this.txtPayUrl.Text = PublicFunc.PayUrl + out_trade_no;
            return true;
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.txtTradeNo = new TextBox();
            this.txtPayUrl = new TextBox();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 15);
            this.label1.Text = "订单号：";
            this.label2.AutoSize = true;
            this.label2.Location = new Point(12, 45);
            this.label2.Text = "付款地址：";
            this.txtTradeNo.Location = new Point(80, 12);
            this.txtTradeNo.Name = "txtTradeNo";
            this.txtTradeNo.ReadOnly = true;
            this.txtTradeNo.Size = new Size(330, 21);
            this.txtPayUrl.Location = new Point(80, 42);
            this.txtPayUrl.Multiline = true;
            this.txtPayUrl.Name = "txtPayUrl";
            this.txtPayUrl.ReadOnly = true;
            this.txtPayUrl.Size = new Size(330, 40);
            this.AutoScaleDimensions = new SizeF(6f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(425, 95);
            this.Controls.AddRange(new Control[] { this.label1, this.label2, this.txtTradeNo, this.txtPayUrl });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "BuySoft";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "购买软件";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
