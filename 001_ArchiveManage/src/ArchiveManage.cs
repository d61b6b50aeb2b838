/*
 * Manages a WinForms user control exposed to COM that keeps a list of image paths, shows them 24
 * per page in a 6×4 grid, and returns images as Base64 strings from files, a scanner, or decoded
 * barcodes. Picture boxes in ltPic and the paths in cf.ltPic are filled, removed and indexed in
 * step, so an index in one refers to the same picture in the other. After each change to the path
 * list, the config is written to C:\OCX\cf.dat. Mouse presses on a grid picture are timed, so that
 * one press toggles its numbered selection and a second press within the timer window opens it in
 * the zoom panel instead. CallCamera starts a scan and loops over pending window messages until
 * WndProc records the scan's outcome in flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text;
using System.Collections;
using System.IO;
using System.Drawing.Imaging;
using ZXing;
namespace ArchiveManage
{
    [Guid("A70B7583-D9D1-4BF5-9EBB-7D8E68B899BC")]
	[ProgId("ArchiveManage")]

    public partial class ArchiveManage : UserControl, IObjectSafety
    {
        /// <summary>
        /// Config holding the picture paths; it is static, so every instance of the control in the
        /// process shares it, and InitTwainOCX replaces it with the saved copy.
        /// </summary>
        public static Config cf = new Config();
        /// <summary>
        /// Count of selected pictures; it also sets the next selection's label, so the labels run
        /// 1..seleNum.
        /// </summary>
        public static int seleNum = 0;
        public static Twain mTwain = new Twain();
        /// <summary>
        /// Grid picture boxes; entry i belongs to the path cf.ltPic[i], and the paging and timer
        /// code index both lists with the same i.
        /// </summary>
        public static List<PicBox> ltPic = new List<PicBox>();
        /// <summary>
        /// Page numbers start at 1; page n holds list indexes (n-1)*24 through (n-1)*24+23.
        /// </summary>
        public static int currPageIndex = 1;
        public static int allPageCount = 0;
        /// <summary>
        /// Picture whose image is open in the zoom panel; the rotate methods update it while the
        /// panel is visible.
        /// </summary>
        public PicBox currDouble;

        /// <summary>
        /// Scan state read by CallCamera: 0 means waiting, 1 means the source closed with no
        /// transfer, 2 means ltPicStr holds the transferred images.
        /// </summary>
        private static int flag = -1;
        private bool msgfilter;
        private static List<string> ltPicStr = new List<string>();
        /// <summary>
        /// Time of the last press that started the timer; timer1_Tick compares against it.
        /// </summary>
        public DateTime dtPre = DateTime.MaxValue;
        /// <summary>
        /// Picture box that the press stored in dtPre came from.
        /// </summary>
        public object pbl = null;
        #region safety

        private const string _IID_IDispatch = "{00020400-0000-0000-C000-000000000046}";
        private const string _IID_IDispatchEx = "{a6ef9860-c720-11d0-9337-00a0c90dcaa9}";
        private const string _IID_IPersistStorage = "{0000010A-0000-0000-C000-000000000046}";
        private const string _IID_IPersistStream = "{00000109-0000-0000-C000-000000000046}";
        private const string _IID_IPersistPropertyBag = "{37D84F60-42CB-11CE-8135-00AA004BB851}";

        private const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
        private const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;

        private const int S_OK = 0;
        private const int E_FAIL = unchecked((int)0x80004005);
        private const int E_NOINTERFACE = unchecked((int)0x80004002);

        /// <summary>
        /// These two flags decide which option bits the IObjectSafety methods report and accept.
        /// </summary>
        private bool _fSafeForScripting = true;
        private bool _fSafeForInitializing = true;
        #endregion
        private string DSFIDAndUIDList = "";
        private System.Threading.AutoResetEvent _autoResetEvent = new System.Threading.AutoResetEvent(false);
        public ArchiveManage()
        {
            InitializeComponent();
            // Reading Handle creates the window handle if needed, so the scanner object has a
            // window to send messages to before any scan starts.
            mTwain.Init(this.Handle);
        }

        /// <summary>
        /// Handles MouseDown on grid pictures. A first press only starts the 50 ms timer; if
        /// another press arrives before timer1_Tick passes 300 ms and stops the timer, the
        /// selection toggle is skipped and the pressed picture opens full size in the zoom panel.
        /// </summary>
        public void pb_Click(object sender, EventArgs e)
        {
            if (timer1.Enabled)
            {
                timer1.Enabled = false;
                PicBox p = (PicBox)sender;
                currDouble = p;
                plZoom.Visible = true;
                plZoom.Parent = this;
                pbSlt.ImageLocation = p.picPath;
                plZoom.BringToFront();
                plZoom.Dock = DockStyle.Fill;
            }
            else
            {
                timer1.Enabled = true;
                dtPre = DateTime.Now;
                pbl = sender;
            }
        }

        #region 实现IObjectSafety接口的方法
        /// <summary>
        /// Reports the supported options as both bits; for each interface GUID listed below,
        /// returns S_OK with the enabled bit taken from the matching flag, and E_NOINTERFACE for
        /// any other GUID.
        /// </summary>
        public int GetInterfaceSafetyOptions(ref Guid riid,ref int pdwSupportedOptions,ref int pdwEnabledOptions)
        {
            int Rslt = E_FAIL;
            // The "B" format gives the braced form used by the constants; the switch compares
            // strings, so letter case has to match too.
            string strGUID = riid.ToString("B");
            pdwSupportedOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA;
            switch (strGUID)
            {
                case _IID_IDispatch:
                case _IID_IDispatchEx:
                    Rslt = S_OK;
                    pdwEnabledOptions = 0;
                    if (_fSafeForScripting == true)
                        pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER;
                    break;
                case _IID_IPersistStorage:
                case _IID_IPersistStream:
                case _IID_IPersistPropertyBag:
                    Rslt = S_OK;
                    pdwEnabledOptions = 0;
                    if (_fSafeForInitializing == true)
                        pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_DATA;
                    break;
                default:
                    Rslt = E_NOINTERFACE;
                    break;
            }
            return Rslt;

        }
        /// <summary>
        /// Returns S_OK only when the masked options equal exactly the single bit that fits the
        /// interface and its flag is set. For example, asking for both bits on the dispatch
        /// interfaces gives 3, not 1, so the method returns E_FAIL.
        /// </summary>
        public int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions)
        {
            int rslt = E_FAIL;
            string strGUID = riid.ToString("B");
            bool fSafeResult;
            switch (strGUID)
            {
                case _IID_IDispatch:
                case _IID_IDispatchEx:
                    if (((dwEnabledOptions & dwOptionSetMask) == INTERFACESAFE_FOR_UNTRUSTED_CALLER) && (_fSafeForScripting == true))
                        fSafeResult = true;
                    else
                        fSafeResult = false;
                    if (fSafeResult == true)
                        rslt = S_OK;
                    break;
                case _IID_IPersistStorage:
                case _IID_IPersistStream:
                case _IID_IPersistPropertyBag:
                    if (((dwEnabledOptions & dwOptionSetMask) == INTERFACESAFE_FOR_UNTRUSTED_DATA) && (_fSafeForInitializing == true))
                        fSafeResult = true;
                    else
                        fSafeResult = false;
                    if (fSafeResult == true)
                        rslt = S_OK;
                    break;
                default:
                    rslt = E_NOINTERFACE;
                    break;
            }
            return rslt;

        }
        #endregion

        /// <summary>
        /// Shows the current page. With 50 paths there are 50/24+1 = 3 pages; index 30 on page 2
        /// goes to column 30%6 = 0 and row (30%24)/6 = 1.
        /// </summary>
        private void LoadCurrPagePic()
        {
            // With no paths, or a page index past the last page, the grid is left as it was, so
            // callers that remove pictures clear tbL themselves first.
            if (cf.ltPic.Count > 0)
            {
                allPageCount = cf.ltPic.Count % 24 == 0 ? cf.ltPic.Count / 24 : cf.ltPic.Count / 24 + 1;

                if (currPageIndex <= allPageCount)
                {
                    tbL.Controls.Clear();
                    for (int i = (currPageIndex - 1) * 24; i < (currPageIndex - 1) * 24 + 24; i++)
                    {
                        // The last page can hold fewer than 24 pictures, so the loop stops at the
                        // end of the list.
                        if (cf.ltPic.Count <= i)
                        {
                            break;
                        }
                        
                        int tbIndexX = i % 6;
                        int tbIndexY = (i % 24) / 6;
                        tbL.Controls.Add(ltPic[i], tbIndexX, tbIndexY);
                    }
                }
            }
        }

        /// <summary>
        /// Set-up that the other methods depend on: it reloads the saved paths and makes sure
        /// C:\OCX exists, so the writes to cf.dat in GetLocalPic, ClearAll and DeleteSelects have a
        /// folder.
        /// </summary>
        public void InitTwainOCX()
        {
            plZoom.Visible = false;
            pbSlt.MouseWheel += new MouseEventHandler(pbSlt_MouseWheel);
            plZoom.MouseWheel += new MouseEventHandler(pbSlt_MouseWheel);
            if (File.Exists(@"C:\OCX\cf.dat"))
            {
                // A null from ReadObj keeps the config the control already holds.
                cf = (Config)ClassToFile.ReadObj(@"C:\OCX\cf.dat") ?? cf;
            }
            else
            {
                if (!Directory.Exists(@"C:\OCX"))
                {
                    Directory.CreateDirectory(@"C:\OCX");
                }
            }
            if (cf.ltPic.Count > 0)
            {
                // A picture box is built for each saved path in the same order, which keeps ltPic
                // aligned with cf.ltPic.
                for (int i = 0; i < cf.ltPic.Count; i++)
                {
                    PicBox p = new PicBox();
                    p.picPath = cf.ltPic[i];
                    p.MouseDown += new MouseEventHandler(pb_Click);
                    ltPic.Add(p);
                }
                LoadCurrPagePic();
            }
        }

        public string GetSavePath()
        {
            MessageBox.Show("jinli");

            return "2213";
        }

        /// <summary>
        /// 获取ID卡信息
        /// </summary>
        /// <returns></returns>
        public string GetIDCard()
        {
            short sr;
            int device = 0;
            string cardInfo = null;
            string pInfo = null;

            try
            {
                int port = 0;
                int baud = 115200;
                device = mtx_32dll.device_open(port, baud);
                if (device > 0)
                {
                }
                else
                {
                    return "-1";
                }
                byte[] psamid = new byte[1024];
                sr = mtx_32dll.IDCard_ReadCard(device, psamid);
                // Buffers are padded with zero bytes, so the trailing zeros are trimmed after
                // decoding with the system's default code page.
                cardInfo = Encoding.Default.GetString(psamid).TrimEnd('\0');


                if (sr == 0)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        byte[] field = new byte[1024];
                        sr = mtx_32dll.IDCard_GetCardInfo(device, i, field);
                        pInfo = pInfo + Encoding.Default.GetString(field).TrimEnd('\0') + ",";
                        // The last field removes the extra comma, so fields A..I give
                        // "A,B,C,D,E,F,G,H,I".
                        if (i == 8)
                        {
                            pInfo = pInfo.Substring(0, pInfo.Length - 1);
                        }
                    }
                }
                else
                {
                    sr = mtx_32dll.device_close(device);
                    return "-2";
                }

                sr = mtx_32dll.device_close(device);

            }
            catch (Exception)
            {
                // After an exception the device is closed, and the fields read so far, or null,
                // are returned.
                sr = mtx_32dll.device_close(device);
            }
            return pInfo;
        }

        public string GetSelsNum()
        {
            //外部调用注意(影像一打开即窗口加载时,或图片清空时,屏蔽掉判断[最好将保存按钮屏蔽掉,此时还没选择图片或新图片需要选择])
            return seleNum.ToString();
        }

        /// <summary>
        /// Joins every stored path with ';' in list order; an empty list gives "".
        /// </summary>
        public string GetPicturePath()
        {
            string allPics = "";
            for (int i = 0; i < cf.ltPic.Count; i++)
            {
                allPics = allPics + cf.ltPic[i] + ";";
            }
            if (allPics != "")
            {
                allPics = allPics.Substring(0, allPics.Length - 1);
            }
            return allPics;
        }

        /// <summary>
        /// Checked pictures are taken in grid order, not in the order of their selection labels.
        /// </summary>
        public string GetSelPicPath()
        {
            string allPics = "";
            for (int i = 0; i < ltPic.Count; i++)
            {
                if (ltPic[i].IsCheck)
                {
                    allPics = allPics + ltPic[i].picPath + ";";
                }
            }
            if (allPics != "")
            {
                allPics = allPics.Substring(0, allPics.Length - 1);
            }
            return allPics;
        }


        //将Base64编码字符串转换为图片
        protected System.Drawing.Bitmap Base64StringToImage(string strbase64)
        {
            try
            {
                //将Base64编码内容转换为图片
                byte[] arr = Convert.FromBase64String(strbase64);
                MemoryStream ms = new MemoryStream(arr);
                Bitmap bmp = new Bitmap(ms);
                bmp.Save(Path.Combine(Path.GetTempPath(), "test.jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
                ms.Close();
                return bmp;
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// The image is decoded with ZXing and UTF-8 as the character set; null is returned when no
        /// code is found.
        /// </summary>
        public string GetBar2Code(string base64Str)
        {
            ZXing.BarcodeReader reader = new BarcodeReader();
            reader.Options.CharacterSet = "UTF-8";
            Image img = Base64StringToImage(base64Str);
            Result myResult = reader.Decode((Bitmap)img);
            return myResult == null ? null : myResult.Text;
        }

        /// <summary>
        /// Loads the file and encodes it again as JPEG before Base64, so the string always holds
        /// JPEG bytes whatever the source format; any failure is thrown again as a plain Exception
        /// that drops the original.
        /// </summary>
        public string GetBase64(string picpath)
        {
            string strbaser64 = "";
            try
            {
               using (Bitmap bmp = new Bitmap(picpath))
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    var arr = new byte[ms.Length];
                    ms.Position = 0;
                    ms.Read(arr, 0, (int)ms.Length);
                    ms.Close();
                    strbaser64 = Convert.ToBase64String(arr);
                }
            }
            catch (Exception)
            {
                throw new Exception("Something wrong during convert!");
            }

            return strbaser64;
        }

        public void SetScanPara()
        {
            mTwain.Select();
        }

        /// <summary>
        /// New files are added to the end of both lists together, the current page is redrawn, and
        /// the config is saved only if the dialog returns OK.
        /// </summary>
        public void GetLocalPic()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Multiselect = true;
            ofd.Filter = "jpg文件|*.jpg|png文件|*.png|bmp文件|*.bmp|所有文件|*.*";
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string[] fns = ofd.FileNames;
                for (int i = 0; i < fns.Length; i++)
                {
                    PicBox p = new PicBox();
                    p.picPath = fns[i];

                    p.MouseDown += new MouseEventHandler(pb_Click);
                    ltPic.Add(p);

                    cf.ltPic.Add(fns[i]);
                }
                LoadCurrPagePic();
                ClassToFile.WriteObj(cf, @"C:\OCX\cf.dat");
            }
        }

        /// <summary>
        /// With the zoom panel open, rotates the zoomed image 90° counterclockwise, saves it over
        /// its file and passes it to the grid picture; otherwise rotates and saves each checked
        /// picture. RotateRight and RotateDown follow the same steps with 90° clockwise and 180°.
        /// </summary>
        public void RotateLeft()
        {
            if (plZoom.Visible)
            {
                Image i = pbSlt.Image;
                i.RotateFlip(RotateFlipType.Rotate270FlipNone); i.Save(pbSlt.ImageLocation); pbSlt.Image = i;
                currDouble.PicImage = i;
            }
            else
            {
                for (int j = 0; j < ltPic.Count; j++)
                {
                    if (ltPic[j].IsCheck)
                    {
                        Image i = ltPic[j].PicImage;
                        i.RotateFlip(RotateFlipType.Rotate270FlipNone);
                        i.Save(ltPic[j].picPath);
                        ltPic[j].PicImage = i;
                    }
                }
            }
        }

        public void RotateRight()
        {
            if (plZoom.Visible)
            {
                Image i = pbSlt.Image;
                i.RotateFlip(RotateFlipType.Rotate90FlipNone); i.Save(pbSlt.ImageLocation); pbSlt.Image = i;
                currDouble.PicImage = i;
            }
            else
            {
                for (int j = 0; j < ltPic.Count; j++)
                {
                    if (ltPic[j].IsCheck)
                    {
                        Image i = ltPic[j].PicImage;
                        i.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        i.Save(ltPic[j].picPath);
                        ltPic[j].PicImage = i;
                    }
                }
            }
        }

        public void RotateDown()
        {
            if (plZoom.Visible)
            {
                Image i = pbSlt.Image;
                i.RotateFlip(RotateFlipType.Rotate180FlipNone); i.Save(pbSlt.ImageLocation); pbSlt.Image = i;
                currDouble.PicImage = i;
            }
            else
            {
                for (int j = 0; j < ltPic.Count; j++)
                {
                    if (ltPic[j].IsCheck)
                    {
                        Image i = ltPic[j].PicImage;
                        i.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        i.Save(ltPic[j].picPath);
                        ltPic[j].PicImage = i;
                    }
                }
            }
        }

        public void FirstPage()
        {
            currPageIndex = 1;
            LoadCurrPagePic();
        }

        public void LastPage()
        {
            // With no pictures the page count is 0, so Max keeps the index at page 1.
            currPageIndex = Math.Max(GetPreLocation(1), 1);
            LoadCurrPagePic();
        }

        public void PrePage()
        {
            if (currPageIndex > 1)
            {
                currPageIndex--;
                LoadCurrPagePic();

            }
        }

        public void NextPage()
        {
            if (currPageIndex < allPageCount)
            {
                currPageIndex++;
                LoadCurrPagePic();

            }
        }

        /// <summary>
        /// Case 0 gives the current page, 1 the page count (recomputed first), 2 the number of
        /// pictures and 3 the page size of 24; any other id gives -1.
        /// </summary>
        public int GetPreLocation(int caseId)
        {
            switch (caseId)
            {
                case 0:
                    return currPageIndex;
                case 1:
                    allPageCount = cf.ltPic.Count % 24 == 0 ? cf.ltPic.Count / 24 : cf.ltPic.Count / 24 + 1;
                    return allPageCount;
                case 2:
                    return cf.ltPic.Count;
                case 3:
                    return 24;
            }
            return -1;
        }

        /// <summary>
        /// Empties both lists and the grid and saves the empty config.
        /// </summary>
        public void ClearAll()
        {
            seleNum = 0;
            ltPic.Clear();
            cf.ltPic.Clear();
            tbL.Controls.Clear();
            currPageIndex = 1;
            ClassToFile.WriteObj(cf, @"C:\OCX\cf.dat");
        }

        public void DeleteSelects()
        {
            // Walking from the end means a removal never shifts an index still to be visited, and
            // removing the same i from both lists keeps them aligned.
            for (int i = ltPic.Count - 1; i >= 0; i--)
            {
                if (ltPic[i].IsCheck)
                {
                    ltPic.Remove(ltPic[i]); cf.ltPic.RemoveAt(i); seleNum--;
                }
            }
            ClassToFile.WriteObj(cf, @"C:\OCX\cf.dat");

            currPageIndex = 1;

            tbL.Controls.Clear();
            LoadCurrPagePic();
        }

        /// <summary>
        /// Clears every check, label and highlight; the background becomes WhiteSmoke, not the
        /// Gainsboro set by a single deselect.
        /// </summary>
        public void CancelSel()
        {
            for (int i = 0; i < ltPic.Count; i++)
            {
                ltPic[i].IsCheck = false;
                ltPic[i].LbTitle = "";
                ltPic[i].PicBackGround = Color.WhiteSmoke;
                seleNum = 0;
            }
        }

        /// <summary>
        /// Writes the parameter line for type "2" or the default one to C:\ocxdata\config.txt,
        /// starts the acquisition, then blocks until WndProc sets flag. It returns null if the
        /// source closed or nothing was transferred, otherwise the images as JPEG Base64 strings.
        /// </summary>
        public string[] CallCamera(string type)
        {//开始扫描

            ltPicStr.Clear();
            string parameters = "3C4D A3E8";
            if (type == "2")
            {
                parameters = "1E4E 0109";
            }
            if (!Directory.Exists(@"C:\ocxdata"))
            {
                Directory.CreateDirectory(@"C:\ocxdata");
            }
            FileStream fs = new FileStream(@"C:\ocxdata\config.txt", FileMode.OpenOrCreate);
            StreamWriter sw = new StreamWriter(fs);
            sw.WriteLine(parameters);
            sw.Flush();
            sw.Close();
            fs.Close();
            if (!msgfilter)
            {
                msgfilter = true;
            }            
            mTwain.Acquire();
            // flag must be reset after Acquire so the loop does not see 1 or 2 left over from a
            // previous scan.
            flag = 0;
            while (true)
            {
                if (flag == 1)
                {
                    return null;
                }
                else if (flag == 2)
                {
                    if (ltPicStr.Count > 0)
                    {
                        return ltPicStr.ToArray();
                    }
                    else
                    {
                        return null;
                    }
                }
                // The caller's thread is blocked here, so DoEvents is what delivers the scanner's
                // window messages to WndProc; the sleep sets a 50 ms polling interval.
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
        }

        private void EndingScan()
        {
            if (msgfilter)
            {
                msgfilter = false;
            }
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {

            // Every message goes through the scanner object first; base.WndProc still runs
            // afterward for every message, including those it handled.
            switch (mTwain.PassMessage(ref m))
            {
                case TwainCommand.CloseRequest:
                    {
                        flag = 1;
                        EndingScan();
                        mTwain.CloseSrc();
                        break;
                    }
                case TwainCommand.CloseOk:
                    {
                        flag = 1;
                        EndingScan();
                        mTwain.CloseSrc();
                        break;
                    }
                case TwainCommand.DeviceEvent:
                    {
                        break;
                    }
                case TwainCommand.TransferReady:
                    {
                        // The source is closed before the images are converted, and flag is set to
                        // 2 only after every image is in ltPicStr, so CallCamera never returns a
                        // partial list.
                        ArrayList pics = mTwain.TransferPictures();
                        EndingScan();
                        mTwain.CloseSrc();
                        for (int i = 0; i < pics.Count; i++)
                        {
                            IntPtr img = (IntPtr)pics[i];
                            GetGraphics gg = new GetGraphics(img);
                            Bitmap bp = gg.GetImage();
                            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                            {
                                bp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                                var arr = new byte[ms.Length];
                                ms.Position = 0;
                                ms.Read(arr, 0, (int)ms.Length);
                                ms.Close();
                                string picBase64Str = Convert.ToBase64String(arr);
                                ltPicStr.Add(picBase64Str);
                            }
                        }
                        flag = 2;
                        break;
                    }   
            }            
            base.WndProc(ref m);
        }

        private void ArchiveManage_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Fires every 50 ms after a first press and acts only once 300 ms have passed. A checked
        /// picture is unchecked and the checked pictures with higher labels move down one: with
        /// 1,2,3 selected, removing 2 makes 3 become 2. An unchecked picture gets the next label
        /// and turns light blue.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if ((DateTime.Now - dtPre).TotalMilliseconds >= 300)
            {
                PicBox p = (PicBox)pbl;
                if (p.IsCheck)
                {
                    // IsCheck is cleared before the loop, so the picture being removed is not
                    // renumbered.
                    p.IsCheck = false;
                    int pr = int.Parse(p.LbTitle);
                    for (int i = 0; i < cf.ltPic.Count; i++)
                    {
                        if (ltPic[i].IsCheck)
                        {
                            if (int.Parse(ltPic[i].LbTitle) > pr)
                            {
                                ltPic[i].LbTitle = (int.Parse(ltPic[i].LbTitle) - 1).ToString();
                            }
                        }
                    }
                    p.LbTitle = "";
                    p.PicBackGround = Color.Gainsboro;
                    seleNum--;
                }
                else
                {
                    p.LbTitle = (seleNum + 1).ToString();
                    p.PicBackGround = Color.LightBlue;
                    p.IsCheck = true;
                    seleNum++;
                }

                timer1.Enabled = false;
            }
        }

        private Point startPoint = new Point(0, 0);//记录起始点
        private bool isCanMove = false;//是否允许拖动

        /// <summary>
        /// Stores the cursor in screen coordinates; MouseMove moves the image by the change since
        /// then.
        /// </summary>
        private void pbSlt_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                isCanMove = true;
                startPoint = Cursor.Position;
                this.Cursor = Cursors.Hand;
            }
        }

        private void pbSlt_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (isCanMove)
                {
                    // Moving the cursor from (100,100) to (110,95) shifts the image 10 right and 5
                    // up, and the new position becomes the start point for the next move.
                    pbSlt.Location = new Point(pbSlt.Location.X - (startPoint.X - Cursor.Position.X), pbSlt.Location.Y - (startPoint.Y - Cursor.Position.Y));
                    startPoint = Cursor.Position;
                }
            }
        }

        private void pbSlt_MouseUp(object sender, MouseEventArgs e)
        {
            isCanMove = false;
            this.Cursor = Cursors.Arrow;
        }

        private void pbSlt_DoubleClick(object sender, System.EventArgs e)
        {
            plZoom.Visible = false;
        }

        /// <summary>
        /// Each step up grows the image by 50 in both directions while it is under 2000 wide; each
        /// step down shrinks it by 50 while either side is over 600.
        /// </summary>
        private void pbSlt_MouseWheel(object sender, MouseEventArgs e)
        {
            if (e.Delta > 0)
            {
                if (pbSlt.Size.Width < 2000 || pbSlt.Size.Width < 1600)
                {
                    pbSlt.Size = new Size(pbSlt.Width + 50, pbSlt.Height + 50);
                }
            }
            else
            {
                if (pbSlt.Size.Width > 600 || pbSlt.Size.Height > 600)
                {
                    pbSlt.Size = new Size(pbSlt.Width - 50, pbSlt.Height - 50);
                }
            }
            // Centers the image in the control; with a 573×284 control and a 650×550 image this
            // gives (-38, -133), since integer division truncates toward zero.
            pbSlt.Location = new Point((this.Width - pbSlt.Width) / 2, (this.Height - pbSlt.Height) / 2);
        }
    }
}
