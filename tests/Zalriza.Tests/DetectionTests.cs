using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Zalriza.SESeal;

namespace Zalriza.Tests
{
    public class DetectionTests
    {
        static T Find<T>(Form f, string name) where T : Control => (T)f.Controls.Find(name, true)[0];

        [Fact]
        public void DetectionListsDriversSyncsSignLogsAndShowsSignServerTime()
        {
            // The detection form's server calls go to this server on 4337.
            var server = SignServer.Server.Start(4337, new string[0], new StringWriter());
            var form = new frmDetection();
            try
            {
                form.Show();
                Application.DoEvents();
                // 同步签章日志 (before any server button): to AppConfig.json's recorded SignLogUrl, 127.0.0.1:4337
                PdfSignLib.server.config.ServerURLConfig.SERVER_URL = "http://127.0.0.1:1";
                if (!ZySignDBCache.IsExistsSqliteDB())
                    ZySignDBCache.CreateSqliteDB();
                string[] ids = { Guid.NewGuid().ToString(), Guid.NewGuid().ToString() };
                foreach (string id in ids)
                    Assert.Equal(1, ZySignDBCache.InsertSignLog(new FileSignLog { SignId = id, FileName = id + ".pdf", CertSn = "01AB", SealCode = "S001" }));
                Find<Button>(form, "btn_sync_sign_log").PerformClick();
                // Only this test's ids are kept, in upload order. The key SignId is matched
                // without case.
                Assert.Equal(ids, server.SignLogs.Select(l => (string)l.GetValue("SignId", StringComparison.OrdinalIgnoreCase)).Where(ids.Contains));
                // After the sync each local row is marked IsActive 2.
                Assert.All(ids, id => Assert.Equal("2", ZySignDBCache.QuerySignLog().Rows.Cast<System.Data.DataRow>().Single(r => (string)r["SignId"] == id)["IsActive"].ToString()));

                // drivers/driver.ini (或内置列表)
                Assert.Equal(new[] { "ZySESeal", "0000", "0000" },
                    Find<ListView>(form, "lv_ukey_driver").Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));

                // 测试签章服务时间: AppConfig.json 的 SignLogUrlList 指向 127.0.0.1:4337; 时间在消息框里
                string shown = null;
                var timer = new Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    if (box == null) return;
                    // The private msgbox_text of the box is read before the box is closed.
                    shown = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    box.Close();
                };
                timer.Start();
                Find<Button>(form, "btn_sign_server_time").PerformClick();
                timer.Dispose();
                Assert.StartsWith("服务器时间:", shown);
                // Substring(6) skips the six characters of "服务器时间:". The time must be within a
                // minute of the local clock.
                Assert.True(Math.Abs((DateTime.Parse(shown.Substring(6)) - DateTime.Now).TotalMinutes) < 1, shown);
            }
            finally
            {
                form.Dispose();
                server.Stop();
            }
        }
    }
}
