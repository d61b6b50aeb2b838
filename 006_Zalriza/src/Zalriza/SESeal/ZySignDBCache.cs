/*
 * Manages a local SQLite file that caches signing logs. It locates or creates the database file,
 * builds the connection string, inserts HTML and file signing records, and moves file records
 * through IsActive values 0, 1 and 2 before querying or deleting them. All methods share the
 * static sqlitDBFile path: the path-setting, existence-check and create methods overwrite it, and
 * every insert, update, query and delete then uses it. The no-argument IsExistsSqliteDB runs at
 * the start of the update, delete and DataTable query methods, so a missing file is re-resolved
 * from configuration or the application directory. Query failures are logged and returned as null,
 * which the count methods turn into -1.
 */
using System;
using Zalriza.DBUtility;
using System.Data;
using System.IO;
using Zalriza.Common;
using System.Web;

namespace Zalriza.SESeal
{
    public class ZySignDBCache
    {
        /// <summary>
        /// Starts empty. The insert and DataSet query methods use it exactly as it stands, so it
        /// must be set first through IsExistsSqliteDB, SetSqliteDB or CreateSqliteDB.
        /// </summary>
        public static string sqlitDBFile = "";//SQLite数据文件

        //
        // 摘要:
        //      SQLite 初始化；
        public static void ConnectInit()
        {
        }

        //
        // 摘要:
        //      检查指定目录下是否存在数据库;
        public static bool IsExistsSqliteDB(string dbPath)
        {
            // The path is stored even when the file does not exist, so a following
            // CreateSqliteDB() creates the file there; for example, dbPath "D:\data" gives
            // "D:\data\SignDBCache.db3".
            string fileName = string.Format("{0}\\SignDBCache.db3", dbPath);
            sqlitDBFile = fileName;
            return File.Exists(fileName);
        }

        //
        // 摘要:
        //      设置SQLite 数据库文件，返回 true/false设置是否成功;
        public static bool SetSqliteDB(string dbFile)
        {
            // When dbFile does not exist, the current path is left unchanged and false is
            // returned.
            if (File.Exists(dbFile))
            {
                sqlitDBFile = dbFile;
                return true;
            }
            return false;
        }

        //
        // 摘要:
        //      检查当前配置模块是否已经建立数据库;
        //
        // 返回结果:
        //      返回true/false是否存在数据库;
        public static bool IsExistsSqliteDB()
        {
            if (File.Exists(sqlitDBFile))
            {
                return true;
            }
            else
            {
                //检查配置文件中的数据库文件
                string DBFile = PubConstant.GetConfigValue("SignDBFile");
                if (DBFile == "" || DBFile == null)
                {
                    DBFile = string.Format(AppDomain.CurrentDomain.BaseDirectory.ToString() + "SignDBCache.db3");
                }
                sqlitDBFile = DBFile;
                return File.Exists(DBFile);
            }
        }

        //
        // 摘要:
        //      在指定目录下创建(SignDBCache/SignDBCache.db3文件)数据库;
        public static void CreateSqliteDB()
        {
            CreateSqliteDB(sqlitDBFile);
        }

        //
        // 摘要:
        //      在指定目录下创建(SignDBCache/SignDBCache.db3文件)数据库;
        public static void CreateSqliteDB(string dbFile)
        {
            try
            {
                // The path is stored before any SQL runs, so later methods point at this file even
                // if creating the tables fails.
                sqlitDBFile = dbFile;//设置当前访问的数据库文件名称

                // htmlSignLog keys HTML signing records by signId, with every other column
                // nullable.
                string TablesSql = "CREATE TABLE [htmlSignLog] (\r\n" +
                    "                    [signId] TEXT NOT NULL PRIMARY KEY ,                    \r\n" +
                    "                    [originalDataUUID] TEXT  NULL,\r\n" +
                    "                    [originalDataHash] TEXT  NULL,\r\n" +
                    "                    [signatureBytes] TEXT  NULL,\r\n" +
                    "                    [memo] TEXT  NULL,\r\n" +
                    "                    [clientIP] TEXT  NULL,\r\n" +
                    "                    [hostName] TEXT  NULL,\r\n" +
                    "                    [cpuIds] TEXT  NULL,\r\n" +
                    "                    [mainboardId] TEXT  NULL,\r\n" +
                    "                    [diskIds] TEXT  NULL,\r\n" +
                    "                    [certSn] TEXT  NULL,\r\n" +
                    "                    [sESealCode] TEXT  NULL,\r\n" +
                    "                    [sESealId] INTEGER  NULL,\r\n" +
                    "                    [userID] TEXT  NULL,\r\n" +
                    "                    [userName] TEXT  NULL,\r\n" +
                    "                    [company] TEXT  NULL,\r\n" +
                    "                    [position] TEXT  NULL,\r\n" +
                    "                    [direction] TEXT  NULL,\r\n" +
                    "                    [signLocalTime] TEXT  NULL,\r\n" +
                    "                    [signTsaTime] TEXT  NULL,\r\n" +
                    "                    [operStaffId] INTEGER  NULL,\r\n" +
                    "                    [operType] INTEGER  NULL,\r\n" +
                    "                    [operResult] INTEGER  NULL,\r\n" +
                    "                    [isActive] INTEGER  NULL\r\n" +
                    "                    );";
                SQLiteOper sqlite = new SQLiteOper();
                sqlite.OpenDatabase(sqlitDBFile);
                sqlite.ExecuteNonQuery(TablesSql);

                // fileSignLog is the table the update, delete and DataTable query methods work on.
                // Its fileName, certSn and sealCode columns are NOT NULL, so inserts must supply
                // them.
                string TablesSql2 = "CREATE TABLE [fileSignLog] (\r\n" +
                    "                    [signId] VARCHAR(100)  PRIMARY KEY NOT NULL,\r\n" +
                    "                    [fileName] VARCHAR(250)  NOT NULL,\r\n" +
                    "                    [filePath] VARCHAR(250)  NULL,\r\n" +
                    "                    [fileMd5] TEXT  NULL,\r\n" +
                    "                    [fileSha1] TEXT  NULL,\r\n" +
                    "                    [originalFileHash] TEXT  NULL,\r\n" +
                    "                    [signatureBytes] TEXT  NULL,\r\n" +
                    "                    [selfSignatureBytes] TEXT  NULL,\r\n" +
                    "                    [memo] TEXT  NULL,\r\n" +
                    "                    [clientIp] TEXT  NULL,\r\n" +
                    "                    [hostName] TEXT  NULL,\r\n" +
                    "                    [cpuIds] TEXT  NULL,\r\n" +
                    "                    [mainboardId] TEXT  NULL,\r\n" +
                    "                    [diskIds] TEXT  NULL,\r\n" +
                    "                    [certSn] VARCHAR(200)  NOT NULL,\r\n" +
                    "                    [sealCode] VARCHAR(200)  NOT NULL,\r\n" +
                    "                    [seSealId] VARCHAR(50)  NULL,\r\n" +
                    "                    [userID] TEXT  NULL,\r\n" +
                    "                    [userName] TEXT  NULL,\r\n" +
                    "                    [company] TEXT  NULL,\r\n" +
                    "                    [position] TEXT  NULL,\r\n" +
                    "                    [direction] TEXT  NULL,\r\n" +
                    "                    [signLocalTime] VARCHAR(50)  NULL,\r\n" +
                    "                    [signTsaTime] VARCHAR(50)  NULL,\r\n" +
                    "                    [signServerTime] VARCHAR(50)  NULL,\r\n" +
                    "                    [operStaffId] INTEGER  NULL,\r\n" +
                    "                    [signType] INTEGER  NULL,\r\n" +
                    "                    [signPages] VARCHAR(200)  NULL,\r\n" +
                    "                    [operResult] INTEGER  NULL,\r\n" +
                    "                    [isActive] INTEGER  NULL,\r\n" +
                    "                    [sysFlag] INTEGER  NULL\r\n" +
                    "                    );";
                sqlite.ExecuteNonQuery(TablesSql2);
                sqlite.CloseDatabase();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //
        // 摘要:
        //      从ini文件中获取SQLite数据库连接字符串，如"Data Source=c:\mypath\user.db;password=mypass";
        public static string GetSqliteDBConnectString()
        {
            // The "SignDBPasswd" setting is stored DES-encrypted and decrypted here. Without a
            // password, the string holds only the data source, for example "Data
            // Source=D:\data\SignDBCache.db3".
            string connString = null;
            string password = PubConstant.GetConfigValue("SignDBPasswd");
            if (password != null && password != "")
            {
                password = DESEncrypt.Decrypt(password);
            }
            if (password == "" || password == null)
            {
                connString = string.Format("Data Source={0}", sqlitDBFile);
            }
            else
            {
                connString = string.Format("Data Source={0};password={1}", sqlitDBFile, password);
            }
            return connString;
        }

        //
        // 摘要:
        //      插入签名日志html
        public static int InsertHtmlSignLog(HtmlSignLog signlog)
        {
            // The HTML insert goes through DbHelperSQLite, given the connection string built
            // above, which includes the password when one is configured.
            string connString = GetSqliteDBConnectString();
            DbHelperSQLite.SetConnectionString(connString);
            return DbHelperSQLite.Insert("htmlSignLog", signlog);
        }

        //
        // 摘要:
        //      将签名日志插入本地WebServices数据库中
        public static int InsertSignLog(FileSignLog signlog)
        {
            // The file insert hands only the path to SQLiteOper, without building a connection
            // string here.
            return SQLiteOper.Insert(sqlitDBFile, "fileSignLog", signlog);
        }

        //
        // 摘要:
        //      转义SQL字符串字面量中的单引号
        private static string EscapeSql(string value)
        {
            // Doubling single quotes keeps each id inside its quoted SQL literal; for example, a'b
            // becomes a''b. Null is returned as null.
            return value == null ? null : value.Replace("'", "''");
        }

        //
        // 摘要:
        //      清除签章本地已上传的日志
        public static int CleanSignLogCache(string signIds)
        {
            // An empty id list and a missing database file both return -1; a completed delete
            // returns 0.
            if (signIds == "")
            {
                return -1;
            }
            if (IsExistsSqliteDB()==true)//判断配置文件中设置的数据库文件是否存在
            {
                SQLiteOper sqlite = new SQLiteOper();
                sqlite.OpenDatabase(sqlitDBFile);
                string[] arrays = signIds.Split(',');
                // Only rows still at IsActive 0 are deleted. Ids go into an IN list, so "a,b" ends
                // as "in ('a','b')". SQLite column names are case-insensitive, so IsActive and
                // SignId match isActive and signId.
                string sql = "delete from fileSignLog where IsActive = 0 and SignId in (";
                foreach (string sId in arrays)
                {
                    sql += "'" + EscapeSql(sId) + "',";
                }
                // TrimEnd removes the comma after the last id before the list is closed.
                sql = sql.TrimEnd(',') + ")";
                try
                {
                    // The finally block closes the connection even when the delete throws, and the
                    // exception still reaches the caller.
                    sqlite.ExecuteNonQuery(sql);
                }
                finally
                {
                    sqlite.CloseDatabase();
                }
                return 0;
            }
            else
            {
                return -1;
            }
        }

        //
        // 摘要:
        //      修改签名日志状态
        public static void UpdateSignLogCache(string signId)
        {
            if (signId == "")
            {
                return;
            }
            if (IsExistsSqliteDB())
            {
                SQLiteOper sqlite = new SQLiteOper();
                sqlite.OpenDatabase(sqlitDBFile);
                // Sets this one row to 2 whatever its current state; QueryUnUploadSignLog leaves
                // out rows in that state.
                string sql = "update fileSignLog set IsActive = 2 where  SignId = '" + EscapeSql(signId) + "'";
                sqlite.ExecuteNonQuery(sql);
                sqlite.CloseDatabase();
            }
        }

        //
        // 摘要:
        //      修改签名日志状态
        public static void UpdateUnSignLogCache(string signIds)
        {
            if (IsExistsSqliteDB())
            {
                SQLiteOper sqlite = new SQLiteOper();
                sqlite.OpenDatabase(sqlitDBFile);
                string[] arrays = signIds.Split(',');
                // Moves rows from 0 to 1. With an empty signIds every row at 0 is moved; otherwise
                // only the listed ids are.
                string sql = "update fileSignLog set IsActive = 1 where  IsActive = 0 ";
                if (signIds != "")
                {
                    sql += "and SignId in (";
                    foreach (string sId in arrays)
                    {
                        sql += "'" + EscapeSql(sId) + "',";
                    }
                    sql = sql.TrimEnd(',') + ")";
                }
                sqlite.ExecuteNonQuery(sql);
                sqlite.CloseDatabase();
            }
        }

        //
        // 摘要:
        //      查询状态为待上传的签名本地缓存;
        public static DataTable QuerySignLogCache(string signIds)
        {
            if (IsExistsSqliteDB())//判断配置文件中设置的数据库文件是否存在
            {
                try
                {
                    SQLiteOper sqlite = new SQLiteOper();
                    sqlite.OpenDatabase(sqlitDBFile);
                    // Selects every fileSignLog row at IsActive 1.
                    string sql = "select * from fileSignLog where IsActive = 1 ";
                    DataTable dt = new DataTable();
                    dt = sqlite.ExecuteQuery(sql);
                    sqlite.CloseDatabase();
                    return dt;
                }
                catch (MySQLiteException e)
                {
                    // Opening and query errors are logged and reported as null, the same value
                    // returned when no database file is found, so callers cannot tell these cases
                    // apart.
                    MyLog.WritLog("执行QuerySignLogCache失败,"+e.Message);
                    return null;
                }
                catch (Exception e)
                {
                    MyLog.WritLog("执行QuerySignLogCache失败," + e.Message);
                    return null;
                }
            }
            return null;
        }

        //
        // 摘要:
        //      查询未上传的签名本地缓存日志数量;
        public static int QueryUnUploadSignLogNum()
        {
            DataTable dt=QueryUnUploadSignLog();
            // -1 separates "no database or failed query" from an empty table, which gives 0.
            if (dt == null || dt.Rows == null)
            {
                return -1;
            }
            return dt.Rows.Count;
        }

        //
        // 摘要:
        //      查询未上传的签名本地缓存日志;
        public static DataTable QueryUnUploadSignLog()
        {
            if (IsExistsSqliteDB())//判断配置文件中设置的数据库文件是否存在
            {
                try
                {
                    SQLiteOper sqlite = new SQLiteOper();
                    sqlite.OpenDatabase(sqlitDBFile);
                    // Takes every state other than 2. Rows whose IsActive is NULL are left out
                    // too, because NULL != 2 evaluates to NULL in SQL.
                    string sql = "select * from fileSignLog where IsActive != 2 ";
                    DataTable dt = new DataTable();
                    dt = sqlite.ExecuteQuery(sql);
                    sqlite.CloseDatabase();
                    return dt;
                }
                catch (MySQLiteException e)
                {
                    MyLog.WritLog("执行QueryUnUploadSignLog失败," + e.Message);
                    return null;
                }
                catch (Exception e)
                {
                    MyLog.WritLog("执行QueryUnUploadSignLog失败," + e.Message);
                    return null;
                }
            }
            return null;
        }

        //
        // 摘要:
        //      查询签名本地缓存日志数量;
        public static int QuerySignLogNum()
        {
            DataTable dt=QuerySignLog();
            if (dt == null || dt.Rows == null)
            {
                return -1;
            }
            return dt.Rows.Count;
        }

        //
        // 摘要:
        //      查询所有文档的签名本地缓存;
        public static DataTable QuerySignLog()
        {
            if (IsExistsSqliteDB())//判断配置文件中设置的数据库文件是否存在
            {
                try
                {
                    SQLiteOper sqlite = new SQLiteOper();
                    sqlite.OpenDatabase(sqlitDBFile);
                    // Newest first. SignLocalTime has text affinity, so rows are ordered by string
                    // comparison of the stored times.
                    string sql = "select * from fileSignLog order by SignLocalTime desc ";
                    DataTable dt = new DataTable();
                    dt = sqlite.ExecuteQuery(sql);
                    sqlite.CloseDatabase();
                    return dt;
                }
                catch (MySQLiteException e)
                {
                    MyLog.WritLog("执行QuerySignLog失败," + e.Message);
                    return null;
                }
                catch (Exception e)
                {
                    MyLog.WritLog("执行QuerySignLog失败," + e.Message);
                    return null;
                }
            }
            return null;
        }

        //
        // 摘要:
        //      获取SQLite本地文件日志;
        public static DataSet GetFileSignLog()
        {
            // Unlike QuerySignLog, this neither checks for nor resolves the database file first.
            // It queries through DbHelperSQLite with the password-aware connection string and
            // returns a DataSet.
            string connString = GetSqliteDBConnectString();
            DbHelperSQLite.SetConnectionString(connString);
            return DbHelperSQLite.Query("select * from fileSignLog order by SignLocalTime desc");
        }

        //
        // 摘要:
        //      获取SQLite本地html日志;
        public static DataSet GetHtmlSignLog()
        {
            // Same path as GetFileSignLog, but for the htmlSignLog table.
            string connString = GetSqliteDBConnectString();
            DbHelperSQLite.SetConnectionString(connString);
            return DbHelperSQLite.Query("select * from htmlSignLog order by SignLocalTime desc");
        }

    }
}
