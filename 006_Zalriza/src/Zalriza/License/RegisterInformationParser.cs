/*
 * Binary-deserializes registration bytes through RegisterInformationBinder and casts the root
 * object to UserInfo; any other root type throws InvalidCastException.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Zalriza.License
{
    public static class RegisterInformationParser
    {
        public static UserInfo Parse(byte[] bytes)
        {
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            binaryFormatter.Binder = new RegisterInformationBinder();
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return (UserInfo)binaryFormatter.Deserialize(stream);
            }
        }
    }
}
