/*
 * Serializable record of a licensed user's details; UKeySN decodes the raw SerialID bytes as UTF-8
 * each time it is read.
 */
using System;
using System.Text;

namespace Zalriza.License
{
    [Serializable]
    public class UserInfo
    {
        public byte[] SerialID;
        public string UKeySN
        {
            get
            {
                return System.Text.Encoding.UTF8.GetString(SerialID);
            }
        }
        public string UserID;
        public string UserName;
        public string Company;
        public string Position;
        public string Direction;
        public string ExtraInfo;
    }    
}
