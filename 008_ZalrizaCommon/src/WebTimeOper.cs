/*
 * Queries a fixed list of NTP servers over UDP port 123 and converts the first reply's timestamp
 * into local time. Hosts are tried in order, and within each host every DNS-resolved address in
 * turn. The first address that answers ends both loops, while failures are only logged through
 * MyLog. One 48-byte buffer carries the request and then receives the reply, whose bytes 40–47 are
 * decoded into milliseconds after 1900 UTC; null is returned when nobody answers.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Zalriza.Common
{
    public class WebTimeOper
    {
        public static DateTime? getWebTime()
        {
            string[] TimeHost = new string[7]
            {
                "ntp1.aliyun.com",
                "ntp2.aliyun.com",
                "ntp3.aliyun.com",
                "ntp4.aliyun.com",
                "ntp5.aliyun.com",
                "cn.ntp.org.cn",
                "edu.ntp.org.cn"
            };
            // Receive overwrites this buffer, so after success it holds the server's packet, not
            // the request.
            byte[] ntp = new byte[48];
            ntp[0] = 0x1B;
            bool answered = false;
            for (int i = 0; i < TimeHost.Length; i++)
            {
                try
                {
                    IPAddress[] address;
                    address = Dns.GetHostEntry(TimeHost[i]).AddressList;
                    int x = -1;
                    // Reset for each host so that only an answer from the current host's addresses
                    // stops the outer loop.
                    answered = false;
                    while (true)
                    {
                        try
                        {
                            x++;
                            // An empty address list exits immediately, and the loop moves on to
                            // the next host.
                            if (x == address.Length) break;
                            IPEndPoint EP = new IPEndPoint(address[x], 123);
                            using Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                            socket.Connect(EP);
                            // A server silent for 300 ms makes Receive throw; that is logged and
                            // the next address is tried.
                            socket.ReceiveTimeout = 300;
                            socket.Send(ntp);
                            socket.Receive(ntp);
                            socket.Close();
                            answered = true;
                            break;
                        }
                        catch (Exception eIn)
                        {
                            MyLog.WritLog("连接" + TimeHost[i] + "异常:" + eIn.Message);
                        }
                    }
                }
                catch (Exception e)
                {
                    MyLog.WritLog("获取主机" + TimeHost[i] + "异常:" + e.Message);
                }
                if (answered) break;
            }
            if (!answered)
                return null;
            // Both fields are big-endian 32-bit values, while BitConverter reads machine order, so
            // on little-endian machines they must be swapped before use.
            ulong intPart = BitConverter.ToUInt32(ntp, 40);
            ulong fractPart = BitConverter.ToUInt32(ntp, 44);
            intPart = swapEndian(intPart);
            fractPart = swapEndian(fractPart);
            // The fraction counts 1/2^32 of a second, so 0x80000000 adds 500 ms; a seconds value
            // of 1 plus that fraction gives 1500 ms.
            UInt64 milliseconds = intPart * 1000 + (fractPart * 1000) / 0x100000000;
            DateTime networkDateTime = (new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddMilliseconds(milliseconds);
            return networkDateTime.ToLocalTime();
        }
        /// <summary>
        /// intel->Network
        /// intel和Network的编码方式不同，所以必须进行转换
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public static uint swapEndian(ulong x)
        {
            // Reverses the four low bytes, so 0x11223344 becomes 0x44332211; any bits above the
            // low 32 are discarded.
            return (uint)(((x & 0xff) << 24) +
               ((x & 0xff00) << 8) +
               ((x & 0xff0000) >> 8) +
               ((x & 0xff000000) >> 24));
        }
    }
}
