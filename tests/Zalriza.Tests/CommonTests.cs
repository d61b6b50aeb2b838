using System;
using System.IO;
using System.Reflection;
using Xunit;
using Zalriza.Common;
using Zalriza.Common.WinOper;

namespace Zalriza.Tests
{
    public class CommonTests
    {
        [Fact]
        public void JhManCtrlTakesServerUrlFromIni()
        {
            string ini = Path.Combine(Path.GetDirectoryName(new Uri(typeof(JhManager.JhManCtrl).Assembly.CodeBase).AbsolutePath), "SESealSign.ini");
            File.WriteAllText(ini, "[SYS]\r\nhtmlsignurl=http://127.0.0.1:4337/JhSESealAdmin/api/htmlsign\r\n");
            try
            {
                var ctrl = new JhManager.JhManCtrl();
                Assert.Equal("http://127.0.0.1:4337/JhSESealAdmin/api/htmlsign",
                    typeof(JhManager.JhManCtrl).GetField("serverUrl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ctrl));
            }
            finally { File.Delete(ini); }
        }

        [Fact]
        public void AppConfigRoundTrip()
        {
            AppConfig config = AppConfig.Load();
            Assert.Contains("http://127.0.0.1:4337", config.SignLogUrlList);
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppConfig.json"), saved = File.ReadAllText(file);
            try
            {
                config.SignLogUrlList = new[] { "http://127.0.0.1:1", "http://127.0.0.1:2" };
                config.SignSysVersion = "2.0";
                config.Save();
                AppConfig back = AppConfig.Load();
                Assert.Equal(config.SignLogUrlList, back.SignLogUrlList);
                Assert.Equal("2.0", back.SignSysVersion);
            }
            finally { File.WriteAllText(file, saved); }
        }

        [Fact]
        public void ShippedDriverIniListsTheStandIn()
        {
            var list = UKeyDetector.ReadAllDevicesFromIni(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers\\driver.ini"));
            Assert.Equal("libZySESeal.so", Assert.Single(list).dll);
        }

        [Fact]
        public void ExtractValueFromDNTellsOFromOU()
        {
            string dn = "CN=张三, OU=研发部, O=某公司, C=CN";
            Assert.Equal("某公司", CertificateUtility.ExtractValueFromDN(dn, "O"));
            Assert.Equal("研发部", CertificateUtility.ExtractValueFromDN(dn, "OU"));
        }
    }
}
