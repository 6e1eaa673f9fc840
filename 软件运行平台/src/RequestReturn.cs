/*
 * Sends a command name and parameter to a web service proxy and returns its text reply.
 * SoftWebServicesIP must be set before the first call, and all calls share the first resolved host
 * address, cached in 解析后的IP地址 until a call fails. Replies starting with "0" mean failure, and the
 * retry overloads try again on them.
 */
using System;
using System.Web;
using System.Text;
using System.Net;
using 软件运行平台.jbSoftRunSell;

namespace 软件运行平台
{
    public class RequestReturn
    {
        public static string SoftWebServicesIP;
        public static jbSoftRunSell.Service Service = new 软件运行平台.jbSoftRunSell.Service();
        public static string 解析后的IP地址 = "";
        public RequestReturn()
        {

        }

        public static string SocketCommandRetry(string cmdName, string paraValue, int RetryTimes)
        {
            return SocketCommandRetry(cmdName, paraValue, RetryTimes, 0);
        }

        public static string SocketCommandRetry(string cmdName, string paraValue, int RetryTimes,int Timeout)
        {
            int n = 0;
            string Result = "";
            do
            {
                Result = SocketCommand(cmdName, paraValue, Timeout);
                // With RetryTimes 3 and three failures, n reaches 3 and the last failure text is
                // returned; RetryTimes 0 or 1 still makes one attempt.
                if (Result.Substring(0, 1).Equals("0")) n++;
                else return Result;
            } while (n < RetryTimes);
            return Result;
        }

        public static string SocketCommand(string cmdName, string paraValue)
        {
            return SocketCommand(cmdName, paraValue, 0);
        }

        public static string SocketCommand(string cmdName, string paraValue, int Timeout)
        {
            try
            {
                if (SoftWebServicesIP.IndexOf("localhost") == -1)
                {
                    int i = SoftWebServicesIP.IndexOf("//");
                    int j = SoftWebServicesIP.IndexOf("/", i + 2);
                    string Web域名 = SoftWebServicesIP.Substring(i + 2, j - i - 2);
                    if(解析后的IP地址.Equals(""))
                    {
                        System.Net.IPAddress[] IPArray = System.Net.Dns.GetHostAddresses(Web域名);
                        解析后的IP地址 = IPArray[0].ToString();
                    }

                    Service.Url = SoftWebServicesIP.Replace(Web域名, 解析后的IP地址);
                }
                else
                {
                    Service.Url = SoftWebServicesIP;
                }

                if (Timeout != 0)
                {
                    // Timeout is in seconds and the proxy takes milliseconds, so 5 becomes 5000.
                    Service.Timeout = Timeout*1000;
                }
                else
                {   //0 means the default of a new proxy, 100 s
                    Service.Timeout = 100000;
                }

                // Both arguments and the reply use big-endian UTF-16.
                return Encoding.BigEndianUnicode.GetString(Service.SendListen(Encoding.BigEndianUnicode.GetBytes(cmdName), Encoding.BigEndianUnicode.GetBytes(paraValue)));
            }
            catch (System.Exception Ex)
            {
                // Clearing the cache makes the next call resolve the host again.
                解析后的IP地址 = "";
                return "0远程访问失败：" + Ex.Message;
            }
        }
    }
}
