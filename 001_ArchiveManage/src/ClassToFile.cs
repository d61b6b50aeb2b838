/*
 * Saves an object graph to a file with BinaryFormatter and reads it back, with reads going through
 * UBinder to limit which types are rebuilt. Both methods show any exception in a message box
 * instead of throwing, so a failed read returns null to the caller.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.IO;
using System.Windows.Forms;

namespace ArchiveManage
{
    public static class ClassToFile
    {
        public static object ReadObj(string path)
        {
            object obj = null;
            try
            {
                IFormatter formatter = new BinaryFormatter();
                formatter.Binder = new UBinder();
                // OpenOrCreate creates a missing file empty, so Deserialize then throws and the
                // caller gets null.
                using (Stream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read))
                {
                    obj = formatter.Deserialize(stream);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
            return obj;
        }

        public static void WriteObj(object obj,string path)
        {
            try
            {
                IFormatter formatter = new BinaryFormatter();
                Stream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                formatter.Serialize(stream, obj);
                stream.Close();
                stream.Dispose();
            }
            catch (Exception e)
            {
                // Callers are never told a write failed; only the message box reports it.
                MessageBox.Show(e.ToString());
            }
        }  
    }
}
