using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Zalriza.SESeal;

namespace Zalriza.Tests
{
    public class SignLogCacheTests
    {
        static FileSignLog Log(string id, string time) =>
            new FileSignLog { SignId = id, FileName = id + ".pdf", CertSn = "01AB", SealCode = "S001", SignLocalTime = time };

        // PdfSignImpl.SaveSignLogToLocal
        static void Save(FileSignLog log)
        {
            // The database is created only when missing. Each insert must report exactly one row.
            if (!ZySignDBCache.IsExistsSqliteDB())
                ZySignDBCache.CreateSqliteDB();
            Assert.Equal(1, ZySignDBCache.InsertSignLog(log));
        }

        [Fact]
        public void CacheKeepsSignLogsUntilUploaded()
        {
            // SignDBFile is empty in the shipped config: the cache lives beside the program
            string db = AppDomain.CurrentDomain.BaseDirectory + "SignDBCache.db3";
            // Starts from an empty cache. File.Delete does not throw when the file is absent.
            File.Delete(db);
            // Cleared so the first save has to resolve the default path, which is checked next.
            ZySignDBCache.sqlitDBFile = "";
            try
            {
                Save(Log("a", "2026-01-01 10:00:00"));
                Save(Log("b", "2026-01-02 10:00:00"));
                Assert.Equal(db, ZySignDBCache.sqlitDBFile);

                // PdfSignImpl.SyncSignLogCache(path, pwd) for "a"
                ZySignDBCache.UpdateUnSignLogCache("a");
                DataRow row = Assert.Single(ZySignDBCache.QuerySignLogCache("a").Rows.Cast<DataRow>());
                Assert.Equal("S001", row["SealCode"]);
                ZySignDBCache.UpdateSignLogCache(row["SignId"].ToString());
                // After only "a" is marked uploaded, one of the two logs remains un-uploaded.
                Assert.Equal(1, ZySignDBCache.QueryUnUploadSignLogNum());
                Assert.Equal(2, ZySignDBCache.QuerySignLogNum());

                // Ids are passed comma-separated. Afterwards only the uploaded "a" is left; the
                // DataRow lookup of "signId" ignores case.
                Assert.Equal(0, ZySignDBCache.CleanSignLogCache("a,b"));
                Assert.Equal("a", Assert.Single(ZySignDBCache.QuerySignLog().Rows.Cast<DataRow>())["signId"]);
            }
            finally { File.Delete(db); }
        }

        [Fact]
        public void FormListsFileSignLogsFromGivenFile()
        {
            string db = Path.GetTempFileName();
            // GetTempFileName creates an empty file; it is deleted so CreateSqliteDB builds a
            // fresh database at that path.
            File.Delete(db);
            ZySignDBCache.CreateSqliteDB(db);
            var up = Log("a", "2026-01-01 10:00:00");
            // IsActive 2 is the uploaded state; the grid must show it as 已上传.
            up.IsActive = 2;
            ZySignDBCache.InsertSignLog(up);
            ZySignDBCache.InsertSignLog(Log("b", "2026-01-02 10:00:00"));
            // Cleared so the form can only list the database named by its own sqlitDBFile.
            ZySignDBCache.sqlitDBFile = "";
            using (var form = new SESealSignLogForm { sqlitDBFile = db })
            {
                form.Show();
                // Read by field name through reflection, so renaming dataGridView_file breaks this
                // test.
                var grid = (DataGridView)typeof(SESealSignLogForm).GetField("dataGridView_file",
                    BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                // "b" has the later SignLocalTime and was inserted second, and is expected first.
                Assert.Equal(new[] { "b:未上传", "a:已上传" }, grid.Rows.Cast<DataGridViewRow>()
                    .Select(r => r.Cells["SignId"].FormattedValue + ":" + r.Cells["IsActive"].FormattedValue));
            }
            File.Delete(db);
        }
    }
}
