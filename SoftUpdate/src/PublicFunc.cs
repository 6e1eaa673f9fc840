/*
 * Process-wide state. Main fills the paths, file list and launch arguments once, and UserStop is
 * the stop flag shared by the form, its timer and the download thread.
 */
using System.Windows.Forms;

namespace SoftUpdate
{
    /// <summary>
    /// 公共函数处理库
    /// </summary>
    class PublicFunc
    {
        //定义全局变量*begin
        public static string DownServer = "";
        public static string PathName = "";
        public static string SoftName = "";
        public static string TextFile = "";
        public static string[] arrDownFile;
        public static string SoftArguments = "";
        public static bool UserStop = false;

        //定义全局变量*end

    }
}
