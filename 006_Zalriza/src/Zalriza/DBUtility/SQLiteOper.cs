using System;
using System.Data;
using System.Reflection;
using Mono.Data.Sqlite;

namespace Zalriza.DBUtility
{
    /// <summary>
    /// SQLite 数据库文件操作(基于 Mono.Data.Sqlite)
    /// </summary>
    public class SQLiteOper
    {
        private SqliteConnection conn;

        public void OpenDatabase(string file)
        {
            // The file path is appended to the connection string unquoted, so it must not contain
            // ';'.
            conn = new SqliteConnection("Data Source=" + file);
            conn.Open();
        }

        /// <summary>
        /// sql runs as given, with no parameters; a SqliteException is rethrown as
        /// MySQLiteException with the original kept as InnerException.
        /// </summary>
        public int ExecuteNonQuery(string sql)
        {
            try
            {
                // OpenDatabase must have run first, or conn is null.
                using (SqliteCommand cmd = new SqliteCommand(sql, conn))
                    return cmd.ExecuteNonQuery();
            }
            catch (SqliteException e)
            {
                throw new MySQLiteException(e.Message, e);
            }
        }

        public DataTable ExecuteQuery(string sql)
        {
            DataTable dt = new DataTable();
            try
            {
                using (SqliteDataAdapter da = new SqliteDataAdapter(sql, conn))
                    da.Fill(dt);
            }
            catch (SqliteException e)
            {
                throw new MySQLiteException(e.Message, e);
            }
            return dt;
        }

        /// <summary>
        /// This throws if OpenDatabase was never called, since conn is still null.
        /// </summary>
        public void CloseDatabase()
        {
            conn.Close();
        }

        /// <summary>
        /// 把对象的每个公共字段/属性插入表中同名的列
        /// </summary>
        public static int Insert(string file, string table, object row)
        {
            // The connection lives only for this one insert and is closed even when Insert throws.
            SQLiteOper sqlite = new SQLiteOper();
            sqlite.OpenDatabase(file);
            try
            {
                return Insert(sqlite.conn, table, row);
            }
            finally
            {
                sqlite.CloseDatabase();
            }
        }

        /// <summary>
        /// Columns come from the public instance properties and fields of row's runtime type. If
        /// none qualify, cols stays empty and Substring(1) throws ArgumentOutOfRangeException.
        /// SqliteException is not wrapped on this path.
        /// </summary>
        internal static int Insert(SqliteConnection conn, string table, object row)
        {
            using (SqliteCommand cmd = new SqliteCommand(conn))
            {
                string cols = "", vals = "";
                foreach (MemberInfo m in row.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance))
                {
                    object v;
                    // Indexers and write-only properties are skipped, because GetValue with no
                    // index arguments cannot read them.
                    if (m is PropertyInfo p && p.CanRead && p.GetIndexParameters().Length == 0)
                        v = p.GetValue(row, null);
                    else if (m is FieldInfo f)
                        v = f.GetValue(row);
                    else
                        continue;
                    cols += ",[" + m.Name + "]";
                    vals += ",@" + m.Name;
                    // A null member value is bound as DBNull, so the column gets SQL NULL.
                    cmd.Parameters.AddWithValue("@" + m.Name, v ?? DBNull.Value);
                }
                // Substring(1) drops the leading comma each member added, so ",[a],[b]" becomes
                // "[a],[b]". The table and member names are bracketed, not parameterized.
                cmd.CommandText = "insert into [" + table + "] (" + cols.Substring(1) + ") values (" + vals.Substring(1) + ")";
                return cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// 按连接字符串访问 SQLite(可带 password)
    /// </summary>
    public static class DbHelperSQLite
    {
        /// <summary>
        /// This stays empty until SetConnectionString runs, and it is shared by every caller in the
        /// process.
        /// </summary>
        private static string connectionString = "";

        public static void SetConnectionString(string connString)
        {
            connectionString = connString;
        }

        public static int Insert(string table, object row)
        {
            using (SqliteConnection conn = new SqliteConnection(connectionString))
            {
                conn.Open();
                return SQLiteOper.Insert(conn, table, row);
            }
        }

        /// <summary>
        /// Fill opens a closed connection itself and closes it again afterwards, so no explicit
        /// Open is needed here.
        /// </summary>
        public static DataSet Query(string sql)
        {
            DataSet ds = new DataSet();
            using (SqliteConnection conn = new SqliteConnection(connectionString))
            using (SqliteDataAdapter da = new SqliteDataAdapter(sql, conn))
                da.Fill(ds);
            return ds;
        }
    }

    public class MySQLiteException : Exception
    {
        public MySQLiteException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
