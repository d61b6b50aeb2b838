using System;
using System.IO;
using System.Reflection;
using JhManager;
using Xunit;

namespace Zalriza.Tests
{
    /// <summary>The sign server stand-in on 127.0.0.1:4337, the port the code's settings name.</summary>
    public class SignServerFixture : IDisposable
    {
        public readonly StringWriter Log = new StringWriter();
        public readonly SignServer.Server Server;

        public SignServerFixture()
        {
            Server = SignServer.Server.Start(4337, new[] { "13900000001=pass1" }, Log);
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    public class SignServerTests : IClassFixture<SignServerFixture>
    {
        readonly SignServerFixture fx;

        public SignServerTests(SignServerFixture fx)
        {
            this.fx = fx;
        }

        static JhManCtrl Control()
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SESealSign.ini"),
                "[SYS]\r\nhtmlsignurl=http://127.0.0.1:4337/JhSESealAdmin/api/htmlsign\r\n");
            var c = new JhManCtrl();
            // CommonTests deletes the same ini file: never let the control fall back to its fixed address.
            Assert.StartsWith("http://127.0.0.1:4337/", (string)typeof(JhManCtrl).GetField("serverUrl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c));
            c.OnGetCkzb_Left += () => 0;
            c.OnGetCkzb_Top += () => 0;
            c.OnSeal += (czm, yznr, top, left, id) => { };
            return c;
        }

        [Fact]
        public void ContractSealIsKeptAndReadBack()
        {
            JhManCtrl a = Control();
            Assert.Equal(0, a.JhMan_Seal_Start("HT-1", "Y1", "pdf", "title", "text", "10", "20"));
            Assert.Equal(0, a.JhMan_Seal_Success("HT-1Y1", "MEU+x/y="));

            JhManCtrl b = Control();
            string asn = null;
            b.OnVerify += (yznr, s, id, top, left, dlg) => { asn = s; b.JhMan_OnVerifyFinished(); return true; };
            Assert.Equal(0, b.JhMan_Seal_Init("HT-1", "text"));
            Assert.Equal("MEU+x/y=", asn);
        }
    }
}
