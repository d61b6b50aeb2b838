using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using JhManager;
using JhSeal_V1;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalriza.License;
using Zalriza.SESeal;

namespace Zalriza.Tests
{
    /// <summary>The page controls 001 (ArchiveManage), 003 (JhSeal_V2) and 004 (JhManCtrl), called as their page calls them.</summary>
    public class ControlsTests : IClassFixture<SignServerFixture>
    {
        static ArchiveManage.ArchiveManage Archive()
        {
            // README setup in the working directory: the folders of C:\OCX\cf.dat and C:\ocxdata\config.txt, and the link
            // that lets File.Exists find C:\OCX\cf.dat once it is saved
            using (var sh = System.Diagnostics.Process.Start("sh", "-c \"mkdir -p C:/OCX C:/ocxdata && ln -sf '../../C:\\OCX\\cf.dat' C:/OCX/cf.dat\""))
                sh.WaitForExit();
            // Each call makes a new shown form around a new control, so its window handle and
            // child controls exist before the test calls it. Controls from earlier calls stay
            // open.
            var c = new ArchiveManage.ArchiveManage { Dock = DockStyle.Fill };
            var f = new Form();
            f.Controls.Add(c);
            f.Show();
            return c;
        }

        [Fact]
        public void ScanHandsOverEachPictureAsJpegBase64()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            new Bitmap(40, 30).Save(Path.Combine(dir, "1.png"), ImageFormat.Png);
            new Bitmap(20, 50).Save(Path.Combine(dir, "2.bmp"), ImageFormat.Bmp);
            // CallCamera takes its pictures from this folder here. The test expects them in
            // file-name order, so pics[1] is the 20x50 2.bmp, which must come back re-encoded as
            // JPEG.
            Environment.SetEnvironmentVariable("TWAIN_SCAN_DIR", dir);
            string[] pics = Archive().CallCamera("1");
            Assert.Equal(2, pics.Length);
            using (Image img = Image.FromStream(new MemoryStream(Convert.FromBase64String(pics[1]))))
                Assert.Equal(new[] { 20, 50, 1 }, new[] { img.Width, img.Height, img.RawFormat.Equals(ImageFormat.Jpeg) ? 1 : 0 });
        }

        [Fact]
        public void SavedPictureListComesBackInANewControl()
        {
            string[] pics = { Path.GetTempFileName(), Path.GetTempFileName() };
            foreach (string pic in pics)
                new Bitmap(30, 20).Save(pic, ImageFormat.Png);
            Archive();      // the list saved as GetLocalPic saves it
            // cf is static and shared by every control, so it is replaced before the two paths are
            // added and the list written.
            ArchiveManage.ArchiveManage.cf = new ArchiveManage.Config();
            ArchiveManage.ArchiveManage.cf.ltPic.AddRange(pics);
            ArchiveManage.ClassToFile.WriteObj(ArchiveManage.ArchiveManage.cf, @"C:\OCX\cf.dat");

            ArchiveManage.ArchiveManage.cf = new ArchiveManage.Config();    // the page opens anew
            ArchiveManage.ArchiveManage archive = Archive();
            // InitTwainOCX reads the list back from C:\OCX\cf.dat. GetPicturePath joins the paths
            // with ';'.
            archive.InitTwainOCX();
            Assert.Equal(string.Join(";", pics), archive.GetPicturePath());
        }

        [Fact]
        public void QrCodeReadFromBase64Picture()
        {
            var w = new ZXing.BarcodeWriter { Format = ZXing.BarcodeFormat.QR_CODE, Options = new ZXing.QrCode.QrCodeEncodingOptions { Width = 200, Height = 200, CharacterSet = "UTF-8" } };
            var ms = new MemoryStream();
            // Non-ASCII text with the UTF-8 character set checks that the decoder keeps the
            // characters.
            w.Write("档案 DA-0001").Save(ms, ImageFormat.Png);
            Assert.Equal("档案 DA-0001", Archive().GetBar2Code(Convert.ToBase64String(ms.ToArray())));
        }

        [Fact]
        public void IdCardNineFieldsJoinedByCommas()
        {
            // One field per line of the file. GetIDCard must join all nine with commas, in the
            // same order.
            string[] fields = { "张三", "男", "汉", "19900101", "北京市东城区某街1号", "110101199001011234", "北京市公安局东城分局", "20200101", "20400101" };
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, fields);
            Environment.SetEnvironmentVariable("IDCARD_FILE", file);
            Assert.Equal(string.Join(",", fields), Archive().GetIDCard());
        }

        static string Pic()
        {
            string pic = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            new Bitmap(30, 20).Save(pic, ImageFormat.Png);
            return pic;
        }

        // The page's user during a call: picks the files in its file dialog, closes its message boxes
        static void Answer(Action call, params string[] files)
        {
            // A WinForms timer ticks on the UI thread, so it runs only while the call pumps
            // messages, as its modal dialog or message box does. It handles one form per tick and
            // then breaks.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        if (f.GetType().Name == "MessageBoxForm")
                            f.Close();
                        else if (f.GetType().Name == "DialogForm")
                        {
                            // Several files go in as "a" "b", each quoted. The click is posted
                            // with BeginInvoke so it runs after this tick returns.
                            f.ActiveControl.Text = "\"" + string.Join("\" \"", files) + "\"";
                            f.BeginInvoke((Action)((Button)f.AcceptButton).PerformClick);
                        }
                        else
                            continue;
                        break;
                    }
                };
                timer.Start();
                call();
            }
        }

        /// <summary>
        /// The controls inside tbL are the pictures shown on the current page.
        /// </summary>
        static int Shown(ArchiveManage.ArchiveManage archive) => archive.Controls.Find("tbL", true)[0].Controls.Count;

        [Fact]
        public void PictureAddedAfterLastPageOfAnEmptyListIsShown()
        {
            ArchiveManage.ArchiveManage archive = Archive();
            archive.ClearAll();
            archive.LastPage();
            Answer(archive.GetLocalPic, Pic());
            Assert.Equal(1, Shown(archive));
        }

        [Fact]
        public void PicturesAddedAfterClearAllOnPageTwoAreShown()
        {
            ArchiveManage.ArchiveManage archive = Archive();
            archive.ClearAll();
            // 25 pictures, enough that NextPage has a second page to go to.
            string[] pics = new string[25];
            for (int i = 0; i < pics.Length; i++)
                pics[i] = Pic();
            Answer(archive.GetLocalPic, pics);
            archive.NextPage();
            archive.ClearAll();
            Answer(archive.GetLocalPic, Pic(), Pic());
            Assert.Equal(2, Shown(archive));
        }

        [Fact]
        public void PictureAddedAfterASavedListThatFailsToLoadIsSaved()
        {
            ArchiveManage.ArchiveManage archive = Archive();
            archive.ClearAll();
            // An empty cf.dat is a saved list that fails to load. Answer closes any message box
            // InitTwainOCX shows about it.
            File.WriteAllText(@"C:\OCX\cf.dat", "");
            Answer(archive.InitTwainOCX);
            string pic = Pic();
            Answer(archive.GetLocalPic, pic);

            ArchiveManage.ArchiveManage.cf = new ArchiveManage.Config();    // the page opens anew
            archive = Archive();
            Answer(archive.InitTwainOCX);
            Assert.Equal(pic, archive.GetPicturePath());
        }

        // Jh_Signature's first step, SESealOper.VerifyUsbKeyAuth, finds the key's driver beside the program
        // (Application.ExecutablePath), here the SDK's test host: the signature is made by the step after it,
        // SESealSign_Signature, on a seal with a real picture.
        static byte[] SignOnKey(byte[] data)
        {
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers", "libZySESeal.so");
            byte[] devs = new byte[256];
            Assert.Equal(0, CardApi.ListHWByDll(new StringBuilder(dll), devs));
            // ListHWByDll fills devs with NUL-separated device names, and the first is taken.
            string dev = Encoding.UTF8.GetString(devs).Split('\0')[0], con;
            // The PIN is preset so Ukey uses it instead of asking.
            Ukey.lastUserPinCode = "123456";
            using (Ukey key = new Ukey(dev, dll))
                con = key.ContainerName.ToString();
            var pic = new MemoryStream();
            using (var bmp = new Bitmap(60, 60))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.DrawEllipse(new Pen(Color.Red, 6), 5, 5, 50, 50);
                bmp.Save(pic, ImageFormat.Png);
            }
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), end = DateTime.Now.AddYears(3).ToString("yyyy-MM-dd HH:mm:ss");
            // Only the seal fields used here are filled in, in the order GetSealInfoDataFormat's
            // format expects.
            string xml = string.Format(SESealOper.GetSealInfoDataFormat("ZY"), "3201000000002", 1, "合同章", "", "", now, now, end, "",
                "png", Convert.ToBase64String(pic.ToArray()), 40, 40, "", "", "", "", "测试公司", "", "", 40, 40, "", "", "");
            JObject info = JObject.Parse(SESealOper.SESeal_EncodeSESealInfo(dev, dll, con, xml));
            JObject made = JObject.Parse(SESealOper.SESeal_MakeSESeal(dev, dll, con, (string)info["Data"]));
            // The made seal is written to the key before SESealSign_Signature signs with it.
            Assert.Equal(0, (int)JObject.Parse(SESealOper.SESeal_DownloadSESealASN(dev, dll, (string)made["Data"]))["Code"]);
            JObject signed = JObject.Parse(SESealOper.SESealSign_Signature(dev, dll, con, data, data.Length));
            Assert.Equal(0, (int)signed["Code"]);
            return Convert.FromBase64String((string)signed["Data"]);
        }

        [Fact]
        public void SealVerifiesOnlyOnTheSignedData()
        {
            string asn = Convert.ToBase64String(SignOnKey(Encoding.Default.GetBytes("合同第1页")));
            Assert.True(new JhSeal_V2().Jh_Verify(asn, "合同第1页", "seal1"));
            var changed = new JhSeal_V2();
            // The failing check runs on a new control, so Jh_GetTipText gives that check's message
            // alone.
            Assert.False(changed.Jh_Verify(asn, "合同第2页", "seal2"));
            Assert.StartsWith("文档验证有误", changed.Jh_GetTipText());
        }

        [Fact]
        public void VerifyOfDataThatIsNoSignatureFails()
        {
            var seal = new JhSeal_V2();
            Assert.False(seal.Jh_Verify(Convert.ToBase64String(Encoding.Default.GetBytes("合同第1页")), "合同第1页", "seal1"));
            Assert.StartsWith("文档验证有误", seal.Jh_GetTipText());
        }

        [Fact]
        public void SealDraggedFarMovesFromTheNewDragStart()
        {
            var seal = new JhSeal_V2();
            var f = new Form();
            f.Controls.Add(seal);
            f.Show();
            string moved = null;
            seal.OnMove += (id, x, y) => moved = x + "," + y;
            Control pb = seal.Controls.Find("pictureBox1", true)[0];
            // OnMouseDown and OnMouseMove are protected on Control, so they are called through
            // reflection.
            Func<string, System.Reflection.MethodInfo> on = name => typeof(Control).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Cursor.Position = new Point(10, 10);
            on("OnMouseDown").Invoke(pb, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
            // 20 rounds of 20 ms pump about 400 ms of messages, well past the 100 ms delay.
            for (int i = 0; i < 20; i++, System.Threading.Thread.Sleep(20))
                Application.DoEvents();     // the drag starts 100 ms after the press
            // The event arguments carry 0,0; the positions are given only through Cursor.Position.
            Cursor.Position = new Point(160, 10);
            on("OnMouseMove").Invoke(pb, new object[] { new MouseEventArgs(MouseButtons.Left, 0, 0, 0, 0) });
            Assert.Equal("0,0", moved);
        }

        static JhManCtrl Manager(Action<string, string> onVerify)
        {
            // htmlsignurl points the control at the sign server the fixture runs on 4337.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SESealSign.ini"),
                "[SYS]\r\nhtmlsignurl=http://127.0.0.1:4337/JhSESealAdmin/api/htmlsign\r\n");
            var c = new JhManCtrl();
            c.OnGetCkzb_Left += () => 0;
            c.OnGetCkzb_Top += () => 0;
            // The page's side of a seal: it reports success with the ASN "MEU+asn/" + czm.
            c.OnSeal += (czm, yznr, top, left, id) => c.JhMan_Seal_Success(czm, "MEU+asn/" + czm);
            c.OnVerify += (yznr, asn, id, top, left, dlg) => { onVerify(asn, top + "," + left); c.JhMan_OnVerifyFinished(); return true; };
            return c;
        }

        [Fact]
        public void SealMovedVerifiedAndDeletedOnTheServer()
        {
            string seen = null, asnSeen = null;
            string id = null;
            JhManCtrl a = Manager((asn, pos) => asnSeen = asn);
            // czm is the contract and seal joined, "HT-2" + "Y1" = "HT-2Y1", as the expected ASN
            // shows.
            a.OnSeal += (czm, yznr, top, left, sid) => id = sid;
            Assert.Equal(0, a.JhMan_Seal_Start("HT-2", "Y1", "html", "title", "text", "10", "20"));
            Assert.Equal(0, a.JhMan_Seal_SavePos(id, "150", "260"));
            Assert.Equal(0, a.JhMan_Seal_Verify("text", id, "150", "260"));
            Assert.Equal("MEU+asn/HT-2Y1", asnSeen);

            // A new control loads the seals from the server. OnVerify then reports the top,left
            // that SavePos stored.
            Assert.Equal(0, Manager((asn, pos) => seen = pos).JhMan_Seal_Init("HT-2", "text"));
            Assert.Equal("150,260", seen);
            Assert.Equal(0, a.JhMan_Seal_Del(id));
            seen = null;
            Assert.Equal(0, Manager((asn, pos) => seen = pos).JhMan_Seal_Init("HT-2", "text"));
            // After Del, Init on a new control finds no seal, so OnVerify never runs.
            Assert.Null(seen);
        }

        [Fact]
        public void EachSealStartedOrLoadedGetsItsOwnId()
        {
            var started = new System.Collections.Generic.HashSet<string>();
            var loaded = new System.Collections.Generic.HashSet<string>();
            JhManCtrl a = Manager((asn, pos) => { });
            a.OnSeal += (czm, yznr, top, left, id) => started.Add(id);
            // 60 seals in a row; both sets are expected to hold 60 distinct ids.
            for (int i = 0; i < 60; i++)
                a.JhMan_Seal_Start("HT-38", "Y" + i, "html", "title", "text", "10", "20");
            JhManCtrl b = Manager((asn, pos) => { });
            b.OnVerify += (yznr, asn, id, top, left, dlg) => loaded.Add(id);
            Assert.Equal(0, b.JhMan_Seal_Init("HT-38", "text"));
            Assert.Equal(new[] { 60, 60 }, new[] { started.Count, loaded.Count });
        }

        [Fact]
        public void PageAnswersLaterOnTheUiThreadEndTheVerifyAndRePosWaits()
        {
            Manager((asn, pos) => { }).JhMan_Seal_Start("HT-5", "Y1", "html", "title", "text", "10", "20");
            var c = new JhManCtrl();
            var f = new Form();
            f.Controls.Add(c);
            f.Show();
            int answered = 0;
            c.OnGetCkzb_Left += () => 0;
            c.OnGetCkzb_Top += () => 0;
            // the page answers in a later message of the UI thread, as an asynchronous script does
            c.OnVerify += (yznr, asn, id, top, left, dlg) => { c.BeginInvoke(new Action(() => { answered++; c.JhMan_OnVerifyFinished(); })); return true; };
            c.OnRePos += (id, top, left) => c.BeginInvoke(new Action(() => { answered++; c.JhMan_OnRePosFinished(); }));
            // a wait that does not let that message run is ended only by this timer, before the answer
            using (new System.Threading.Timer(_ => { c.JhMan_OnVerifyFinished(); c.JhMan_OnRePosFinished(); }, null, 3000, 3000))
            {
                Assert.Equal(0, c.JhMan_Seal_Init("HT-5", "text"));
                // answered is already 1 when Init returns, so Init waited for the answer posted
                // through BeginInvoke.
                Assert.Equal(1, answered);
                c.JhMan_WindowResize(5, 5);
                Assert.Equal(2, answered);
            }
        }
    }
}
