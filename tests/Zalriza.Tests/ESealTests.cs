using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalriza.Ga3ESeal;

namespace Zalriza.Tests
{
    // The GA3 e-seal card is the stand-in stubs/ElectronicSeal (its card folder is made beside it on first use).
    // The PIN goes in as ESealOper's remembered PIN, its path without the dialog.
    public class ESealTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with the card's PIN
        /// remembered and not yet verified.
        /// </summary>
        public ESealTests()
        {
            ESealOper.lastUserPinCode = "123456";
            ESealOper.hasVerifyPinCode = false;
        }

        [Fact]
        public void ListsTheCardWithItsSeal()
        {
            JObject ret = JObject.Parse(ESealOper.UsbKeyIsEnable());

            Assert.Equal(1, (int)ret["Code"]);
            Assert.Equal("测试单位合同专用章", (string)ret["Data"][0]["sealInfo"]["property"]["Name"]);
        }

        [Fact]
        public void ReadsTheSealWithThePin()
        {
            JObject ret = JObject.Parse(ESealOper.GetUkeyESeal());

            Assert.Equal(0, (int)ret["Code"]);
            Assert.Equal("4401000000001", (string)ret["SealId"]);
            Assert.Contains("<esID>4401000000001</esID>", (string)ret["xmlSESeal"]);
        }

        [Fact]
        public void SignsThenVerifies()
        {
            byte[] data = { 1, 2, 3, 4 };
            JObject signed = JObject.Parse(ESealOper.ESealUkeySign(data, "{\"DataType\":\"pdf\"}"));
            Assert.Equal(0, (int)signed["Code"]);

            string verified = ESealOper.ESealVerify(data, "{\"DataType\":\"pdf\"}", Convert.FromBase64String((string)signed["SignatureInfoB64"]));

            Assert.Equal(0, (int)JObject.Parse(verified)["Code"]);
        }

        [Fact]
        public void RefusesTamperedData()
        {
            byte[] data = { 1, 2, 3, 4 };
            byte[] store = Convert.FromBase64String((string)JObject.Parse(ESealOper.ESealUkeySign(data, ""))["SignatureInfoB64"]);
            // Flips the lowest bit of the first signed byte, 1 to 0.
            data[0] ^= 1;

            Assert.NotEqual(0, (int)JObject.Parse(ESealOper.ESealVerify(data, "", store))["Code"]);
        }

        [Fact]
        public void AsksForThePinAgainAfterTheCardRefusedTheRememberedOne()
        {
            // Runs for both reading and signing. A wrong remembered PIN gives -1 once; the next
            // call asks through the dialog, and Answering gives the right PIN.
            foreach (Func<string> call in new Func<string>[] { ESealOper.GetUkeyESeal, () => ESealOper.ESealUkeySign(new byte[] { 1 }, "") })
            {
                ESealOper.lastUserPinCode = "654321";
                Assert.Equal(-1, (int)JObject.Parse(Answering(call))["Code"]);
                Assert.Equal(0, (int)JObject.Parse(Answering(call))["Code"]);
            }
        }

        [Fact]
        public void ReportsNoKeyWhenTheCardIsPulledOut()
        {
            // A file named removed in the card folder stands for the card being pulled out.
            Action<string> pullOut = dir => File.WriteAllText(Path.Combine(dir, "removed"), "");
            Assert.Contains("没有UKey插入", OnNewCard(pullOut, ESealOper.GetUkeyESeal));
            Assert.Contains("没有UKey插入", OnNewCard(pullOut, () => ESealOper.ESealUkeySign(new byte[] { 1 }, "")));
        }

        [Fact]
        public void ReadsASealWhoseInfoHoldsQuotes()
        {
            string ret = OnNewCard(dir =>
            {
                string conf = Path.Combine(dir, "seal.conf");
                // A quote in the company name must reach the seal XML unchanged.
                File.WriteAllText(conf, File.ReadAllText(conf).Replace("szUserCompanyNameChs=测试单位", "szUserCompanyNameChs=测试单位\"北区\""));
            }, ESealOper.GetUkeyESeal);

            Assert.Contains("<enterprise>测试单位\"北区\"</enterprise>", (string)JObject.Parse(ret)["xmlSESeal"]);
        }

        // Runs call while answering as the user does: message boxes are closed, the PIN dialog gets the card's PIN.
        static string Answering(Func<string> call)
        {
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // Copied first, since closing a form changes OpenForms during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f is InputPinCodeForm)
                    {
                        f.Controls.Find("txt_passwd", true)[0].Text = "123456";
                        ((Button)f.Controls.Find("btn_ok", true)[0]).PerformClick();
                    }
                    else if (f.GetType().Name == "MessageBoxForm")
                        f.Close();
            };
            timer.Start();
            try { return call(); }
            finally { timer.Dispose(); }
        }

        // Runs call on a card of its own ($ELECTRONICSEAL_DIR), made on first use (listing it), then changed by prepare.
        static string OnNewCard(Action<string> prepare, Func<string> call)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("ELECTRONICSEAL_DIR", dir);
            try
            {
                // Listing creates the card folder, so it must come before prepare edits its files.
                ESealOper.UsbKeyIsEnable();
                prepare(dir);
                return call();
            }
            finally
            {
                // Unset so that later tests use the default card again.
                Environment.SetEnvironmentVariable("ELECTRONICSEAL_DIR", null);
                Directory.Delete(dir, true);
            }
        }
    }
}
