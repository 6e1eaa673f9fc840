/*
 * Fetches a program's description by its ID through GetSoftMemo. It shows the text through the
 * Title and Content inherited from ShowMessage.
 */
namespace 软件运行平台
{
    using System.Windows.Forms;

    /// <summary>
    /// A program's description, from GetSoftMemo, in the ShowMessage viewer.
    /// </summary>
    public class SoftMemo : ShowMessage
    {
        /// <summary>
        /// Returns false after showing an error, leaving Title and Content unchanged. On success,
        /// "{13}" in the text becomes a line break.
        /// </summary>
        public bool LoadSoftMemo(string SoftID)
        {
            string s = RequestReturn.SocketCommandRetry("GetSoftMemo", PublicFunc.CreateArgs(SoftID), 3);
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
            this.Title = "软件说明";
            this.Content = s.Substring(2).Replace("\r", "").Replace("{13}", "\r\n");
            return true;
        }
    }
}
