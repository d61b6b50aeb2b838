// Stand-in for the ID-card reader library mtx_32.dll that ArchiveManage.GetIDCard reads with.
// No device: the card on the reader is the file $IDCARD_FILE, nine lines, one field each (name, sex,
// nation, birth date, address, ID number, issuing office, valid from, valid to). Without the variable
// no reader opens; with a missing file or fewer lines no card is read.
using System;
using System.IO;
using System.Text;

namespace ArchiveManage
{
    public static class mtx_32dll
    {
        private static string[] card;

        public static int device_open(int port, int baud)
        {
            return string.IsNullOrEmpty(Environment.GetEnvironmentVariable("IDCARD_FILE")) ? -1 : 1;
        }

        public static short device_close(int icdev)
        {
            card = null;
            return 0;
        }

        public static short IDCard_ReadCard(int icdev, byte[] psamid)
        {
            string file = Environment.GetEnvironmentVariable("IDCARD_FILE");
            if (icdev != 1 || !File.Exists(file))
                return -1;
            card = File.ReadAllLines(file, Encoding.UTF8);
            return (short)(card.Length >= 9 ? 0 : -2);
        }

        public static short IDCard_GetCardInfo(int icdev, int index, byte[] info)
        {
            if (card == null || index < 0 || index > 8)
                return -1;
            byte[] b = Encoding.Default.GetBytes(card[index]);
            Array.Copy(b, info, Math.Min(b.Length, info.Length - 1));
            return 0;
        }
    }
}
