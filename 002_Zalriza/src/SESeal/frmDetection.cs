/*
 * Checks the local signing environment: required files, COM registration, UKey drivers and their
 * certificates, internet time and the signing server. On load the form resolves the file paths,
 * prepares the environment list, fills the driver list and fills the left bar from the loaded
 * AppConfig. The config is loaded once in Load and shared by the product bar and both server
 * buttons. The server-time handler may rewrite it and save it. Hidden tab pages are held in a
 * private list, so they can be shown again later.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CCWin;
using Zalriza.Common;
using Zalriza.Common.WinOper;
using PdfSignLib.server.config;
using PdfSignLib;
using Newtonsoft.Json;
using System.Net;

namespace Zalriza.SESeal
{
    public partial class frmDetection : CCSkinMain
    {
        /// <summary>
        /// 所有ukey驱动列表
        /// </summary>
        List<UKeyDriveInfo> ukeyDriverList;
        /// <summary>
        /// Read in Load, so it must be set before the form is shown. It is joined to file names by
        /// plain concatenation, so it needs a trailing path separator. If it is not an existing
        /// directory, the application base directory is used.
        /// </summary>
        public string appDirectory = "";
        /// <summary>
        /// Null until frmDetection_Load runs. It is used by refreshProductBar and the server
        /// handlers.
        /// </summary>
        AppConfig _appConfig;
        /// <summary>
        /// Bare file names, which Load replaces with full paths. checkControl and the register and
        /// unregister code use whatever value is current.
        /// </summary>
        public string regasmExeFile = "regasm.exe";
        string pdfSignLibDllFile = "PdfSignLib.dll";
        string sumatraActiveXControlFile = "SumatraActiveXControl.ocx";
        string capicomDllFile = "capicom.dll";
        /// <summary>
        /// 维护隐藏的TabPage列表
        /// </summary>
        private List<TabPage> hiddenTabPages = new List<TabPage>();
        /// <summary>
        /// 隐藏tabPage,根据索引
        /// </summary>
        /// <param name="index"></param>
        public void HideTabPageByIndex(int index)
        {
            // Out-of-range indexes are ignored rather than throwing.
            if (index >= 0 && index < this.tabControl1.TabPages.Count)
            {
                TabPage page = tabControl1.TabPages[index];
                HideTabPage(page);
            }
        }

        /// <summary>
        /// 隐藏tabPage,根据名字
        /// </summary>
        /// <param name="tabPageName"></param>
        public void HideTabPageByName(string tabPageName)
        {
            // The key indexer looks up the page by its Name and returns null when there is no
            // match, so unknown names do nothing.
            TabPage page = tabControl1.TabPages[tabPageName];
            if (page != null)
            {
                HideTabPage(page);
            }
        }

        /// <summary>
        /// 隐藏TabPage
        /// </summary>
        /// <param name="tabPage"></param>
        public void HideTabPage(TabPage tabPage)
        {
            // The Contains guard keeps a page from entering the hidden list twice or being removed
            // when it is not shown.
            if (tabControl1.TabPages.Contains(tabPage))
            {
                hiddenTabPages.Add(tabPage);
                tabControl1.TabPages.Remove(tabPage);
            }
        }

        /// <summary>
        /// 显示之前隐藏的TabPage
        /// </summary>
        public void ShowAllHiddenTabPages()
        {
            // The loop walks a copy because ShowTabPage removes entries from hiddenTabPages, and
            // changing a List during its own foreach would throw.
            foreach (TabPage tabPage in hiddenTabPages.ToArray())
            {
                ShowTabPage(tabPage);
            }
            hiddenTabPages.Clear();
        }

        /// <summary>
        /// 显示TabPage
        /// </summary>
        /// <param name="tabPage"></param>
        public void ShowTabPage(TabPage tabPage)
        {
            if (hiddenTabPages.Contains(tabPage))
            {
                // Add appends the page, so a restored page appears last, not at its former
                // position.
                tabControl1.TabPages.Add(tabPage);
                hiddenTabPages.Remove(tabPage);
            }
        }
        public frmDetection()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rebuilds the environment list from scratch. Items and columns are both cleared, then the
        /// missing-file lines go in first, with no result column. After that the columns are
        /// recreated and the six check rows are added.
        /// </summary>
        private void checkControl()
        {
            this.lsvLocal.Items.Clear();
            this.lsvLocal.Columns.Clear();
            //检测文件是否丢失
            if (!File.Exists(regasmExeFile))
            {
                this.lsvLocal.Items.Add("regasm.exe文件丢失");
            }
            if(!File.Exists(pdfSignLibDllFile))
            {
                this.lsvLocal.Items.Add("PdfSignLib.dll文件丢失");
            }
            if (!File.Exists(sumatraActiveXControlFile))
            {
                this.lsvLocal.Items.Add("SumatraActiveXControl.ocx文件丢失");
            }
            if (!File.Exists(capicomDllFile))
            {
                this.lsvLocal.Items.Add("capicom.dll文件丢失");
            }
            ListViewItem osNameItem = new ListViewItem("操作系统", 0);
            osNameItem.Checked = true;
            osNameItem.SubItems.Add(OSVersionInfo.Name + " " + OSVersionInfo.ServicePack);
            ListViewItem osEditionItem = new ListViewItem("操作系统版本", 0);
            osEditionItem.Checked = true;
            osEditionItem.SubItems.Add(OSVersionInfo.Edition);
            ListViewItem osBitsItem = new ListViewItem("操作系统位数", 0);
            osBitsItem.Checked = true;
            osBitsItem.SubItems.Add(OSVersionInfo.OSBits.ToString() + "位");
            //监测控件注册情况
            ListViewItem capicomItem = new ListViewItem("检测capicom控件", 0);
            capicomItem.Checked = true;
            // The capicom row and the signing OCX row each test one registration ID, and the
            // result text goes into the second column.
            if (Computer.CheckRegistredOcx("17E3A1C3-EA8A-4970-AF29-7F54610B1D4C"))
            {
                capicomItem.SubItems.Add("capicom控件已注册");
            }
            else
            {
                capicomItem.SubItems.Add("capicom控件未注册");
            }
            ListViewItem sealOcxItem = new ListViewItem("检测签章OCX控件", 0);
            sealOcxItem.Checked = true;
            if (Computer.CheckRegistredOcx("870ee80b-eda2-4069-b94c-7b769c81643d"))
            {
                sealOcxItem.SubItems.Add("签章OCX控件已注册");
            }
            else
            {
                sealOcxItem.SubItems.Add("签章OCX控件未注册");
            }   
            ListViewItem pdfSignLibItem = new ListViewItem("检测PDF签章库", 0);
            pdfSignLibItem.Checked = true;
            // The PDF library counts as registered only when both IDs are present. If the first is
            // present but the second is not, the row reports a registration fault instead of "not
            // registered".
            if (Computer.CheckRegistredOcx("2B3A4936-68C4-4D73-828B-6F5E50788378"))
            {
                if(Computer.CheckRegistredOcx("76991D58-9934-47FE-9BE1-1FD46E1A8A6B"))
                {
                    pdfSignLibItem.SubItems.Add("PDF签章控件已注册");
                }
                else
                {
                    pdfSignLibItem.SubItems.Add("PDF签章控件注册异常");
                }
            }
            else
            {
                pdfSignLibItem.SubItems.Add("PDF签章控件未注册");
            }
            this.lsvLocal.Columns.Add("检测项目", 300, HorizontalAlignment.Left);
            this.lsvLocal.Columns.Add("检测结果", 200, HorizontalAlignment.Left);
            this.lsvLocal.Items.AddRange(new ListViewItem[] { osNameItem, osEditionItem, osBitsItem,capicomItem,pdfSignLibItem,sealOcxItem });
        }
     
        //窗体加载
        private void frmDetection_Load(object sender, EventArgs e)
        {
            //隐藏索引为1的TAB页面
            this.HideTabPageByIndex(1);
            _appConfig = AppConfig.Load();
            //检测目录
            if (Directory.Exists(appDirectory))
            {
                // Resolves all four files under the caller's directory when it exists, otherwise
                // under the application base directory.
                this.regasmExeFile = appDirectory + "regasm.exe";
                this.pdfSignLibDllFile = appDirectory + "PdfSignLib.dll";
                this.sumatraActiveXControlFile = appDirectory + "SumatraActiveXControl.ocx";
                this.capicomDllFile = appDirectory + "capicom.dll";
            }
            else
            {
                this.regasmExeFile = AppDomain.CurrentDomain.BaseDirectory.ToString() + "regasm.exe";
                this.pdfSignLibDllFile = AppDomain.CurrentDomain.BaseDirectory.ToString() + "PdfSignLib.dll";
                this.sumatraActiveXControlFile = AppDomain.CurrentDomain.BaseDirectory.ToString() + "SumatraActiveXControl.ocx";
                this.capicomDllFile = AppDomain.CurrentDomain.BaseDirectory.ToString() + "capicom.dll";
            }
            // regasm alone gets a second chance: if it is missing under appDirectory but present
            // beside the executable, that copy is used.
            if(!File.Exists(regasmExeFile))
            {
                string baseRegasmFile = string.Format(AppDomain.CurrentDomain.BaseDirectory.ToString() + "regasm.exe");
                if(File.Exists(baseRegasmFile))
                {
                    this.regasmExeFile = baseRegasmFile;
                }
            }

            #region 构建ListView集合
            this.lsvLocal.View = View.Details;
            this.lsvLocal.LabelEdit = false;
            this.lsvLocal.AllowColumnReorder =false;
            this.lsvLocal.CheckBoxes = false;
            this.lsvLocal.FullRowSelect = true;
            this.lsvLocal.GridLines = true;
            // With ascending sorting, rows are ordered by their first-column text, not in the
            // order checkControl adds them.
            this.lsvLocal.Sorting = SortOrder.Ascending;
            #endregion
            //加载国密Ukey集合信息
            this.loadUkeyDriverList();
            refreshProductBar();
        }

        private void refreshProductBar()
        {
            this.lb_product_name.Text = _appConfig.AppName;
            this.lb_url.Text = _appConfig.SignSysUrl;
            this.lb_copyright.Text = _appConfig.SignSysCopyRight;
            string logo_file_path = AppDomain.CurrentDomain.BaseDirectory + "/logo.png";
            ImageLoader.LoadImageFromFile(this.picBox_ercode,logo_file_path);
        }

        /// <summary>
        /// 加载UKEY驱动信息
        /// </summary>
        private void loadUkeyDriverList()
        {
            // The driver list is read from drivers\driver.ini next to the executable. A null or
            // empty result falls back to the built-in default list.
            string path = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "drivers\\driver.ini");
            ukeyDriverList = UKeyDetector.ReadAllDevicesFromIni(path);
            if (ukeyDriverList == null || ukeyDriverList.Count == 0)
            {
                ukeyDriverList = Zalriza.Common.WinOper.UKeyDetector.GetDefaultUKeyDriveList();
            }
            foreach (UKeyDriveInfo ukeyDriveInfo in ukeyDriverList)
            {
                ListViewItem temp = new ListViewItem(ukeyDriveInfo.name);
                temp.SubItems.Add(ukeyDriveInfo.vid);
                temp.SubItems.Add(ukeyDriveInfo.pid);
                // The driver record is kept in Tag so the double-click handler can get it back
                // from the selected row.
                temp.Tag = ukeyDriveInfo;
                this.lv_ukey_driver.Items.Add(temp);
            }
            // The handler is attached once per call, and this method is called only from Load.
            this.lv_ukey_driver.DoubleClick += new EventHandler(UKeyDriverList_DoubleClick);
        }

        /// <summary>
        /// 国内ukey列表双击时间
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UKeyDriverList_DoubleClick(object sender, EventArgs e)
        {
            if (this.lv_ukey_driver.SelectedItems.Count == 0)
            {
                return;
            }
            try
            {
                // The certificate list is cleared first, so a failed read leaves it empty instead
                // of showing the previous driver's certificates.
                this.lv_cert.Items.Clear();
                UKeyDriveInfo driveInfo = this.lv_ukey_driver.SelectedItems[0].Tag as UKeyDriveInfo;
                if (driveInfo != null)
                {
                    this.txt_desc.Text = driveInfo.desc;
                    // The DLL path is built from the drivers folder and the record's dll name, and
                    // is shown in the text box before it is used.
                    this.txt_dll_path.Text = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "drivers\\" + driveInfo.dll);
                    // The Ukey object is disposed when reading ends, even if reading throws.
                    using (Zalriza.License.Ukey ukey = new Zalriza.License.Ukey(false))
                    {
                        ukey.setDllFile(this.txt_dll_path.Text);
                        foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 cert in ukey.ReadCertificateList())
                        {
                            ListViewItem temp = new ListViewItem(cert.SubjectName.Name);
                            temp.Tag = cert;
                            temp.SubItems.Add(cert.IssuerName.Name);
                            //ID-SM2签名算法Value[1.2.156.10197.1.501]
                            if (cert.SignatureAlgorithm.Value == "1.2.156.10197.1.501")
                            {
                                temp.SubItems.Add("国密SM2");
                            }
                            else
                            {
                                temp.SubItems.Add("RSA");
                            }
                            temp.SubItems.Add(cert.NotBefore.ToShortDateString());
                            temp.SubItems.Add(cert.NotAfter.ToShortDateString());
                            // Days is truncated toward zero. A certificate expiring in 2 days 20
                            // hours shows 2, and one that expired 3 days 4 hours ago shows -3.
                            TimeSpan span = cert.NotAfter - DateTime.Now;
                            temp.SubItems.Add(span.Days.ToString());
                            this.lv_cert.Items.Add(temp);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error from the driver or the certificate reading is only shown. Rows added
                // before the error stay in the list.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 检测控件
        /// </summary>
        private void btn_check_Click(object sender, EventArgs e)
        {
            checkControl();
        }

        /// <summary>
        /// 检测控件是否已经注册
        /// </summary>
        /// <returns></returns>
        public static bool isRegisterControl()
        {
            // All three checks always run. The result is true only if capicom, the signing OCX and
            // both PDF library IDs are registered. It is static, so it can be called without an
            // instance of the form.
            bool res = true;
            if (!Computer.CheckRegistredOcx("17E3A1C3-EA8A-4970-AF29-7F54610B1D4C"))
            {
                res = false;
            }
            if (!Computer.CheckRegistredOcx("870ee80b-eda2-4069-b94c-7b769c81643d"))
            {
                res= false;
            }
            bool pdfSignLibRegistered = false;
            if (Computer.CheckRegistredOcx("2B3A4936-68C4-4D73-828B-6F5E50788378") && Computer.CheckRegistredOcx("76991D58-9934-47FE-9BE1-1FD46E1A8A6B"))
            {
                pdfSignLibRegistered = true;
            }
            if (!pdfSignLibRegistered)
            {
                res= false;
            }
            return res;
        }

        /// <summary>
        /// 注册控件函数
        /// </summary>
        private void registerControl()
        {
            // Only components that are not registered yet are registered. Each failure shows its
            // own message, and the remaining components are still tried.
            if (!Computer.CheckRegistredOcx("17E3A1C3-EA8A-4970-AF29-7F54610B1D4C"))
            {
                if (!Computer.RegisterOcx(this.capicomDllFile))
                {
                    MessageBox.Show("capicom控件注册失败");
                }
            }
            if (!Computer.CheckRegistredOcx("870ee80b-eda2-4069-b94c-7b769c81643d"))
            {
                if (!Computer.RegisterOcx(this.sumatraActiveXControlFile))
                {
                    MessageBox.Show("签章OCX控件注册失败");
                }
            }
            bool pdfSignLibRegistered = false;
            if (Computer.CheckRegistredOcx("2B3A4936-68C4-4D73-828B-6F5E50788378") && Computer.CheckRegistredOcx("76991D58-9934-47FE-9BE1-1FD46E1A8A6B"))
            {
                pdfSignLibRegistered = true;
            }
            if (!pdfSignLibRegistered)
            {
                // The PDF library is registered through regasm using the paths resolved in Load,
                // not through the OCX routine.
                if (!Computer.RegisterCSharpDll(regasmExeFile,pdfSignLibDllFile))
                {
                    MessageBox.Show("PDF签章控件注册失败");
                }
            }
        }

        private void btn_register_Click(object sender, EventArgs e)
        {
            registerControl();
        }

        private void btn_unregister_Click(object sender, EventArgs e)
        {
            // Unregisters the PDF library and the signing OCX without first checking whether they
            // are registered. capicom stays registered.
            if (!Computer.UnRegisterCSharpDll(regasmExeFile,pdfSignLibDllFile))
            {
                MessageBox.Show("PDF签章控件卸载失败");
            }
            if (!Computer.UnRegisterOcx(this.sumatraActiveXControlFile))
            {
                MessageBox.Show("签章OCX控件卸载失败");
            }
        }

        private void btn_test_web_time_Click(object sender, EventArgs e)
        {
            // A null result is treated as a failed connection.
            DateTime? date = WebTimeOper.getWebTime();
            if (date.HasValue)
            {
                MessageBox.Show("当前互联网时间:" + date.Value.ToLongTimeString());
            }
            else
            {
                MessageBox.Show("网络连接失败，请确认当前网络连接正常.");
            }
        }

        private void btn_local_sign_log_Click(object sender, EventArgs e)
        {

            SESealSignLogForm signLogForm = new SESealSignLogForm();
            // The log form is modal, so this form waits until it closes.
            signLogForm.ShowDialog();
        }

        private void btn_sync_sign_log_Click(object sender, EventArgs e)
        {
            // The static server setting is set to the configured log URL before the sync runs.
            ServerURLConfig.SERVER_URL = _appConfig.SignLogUrl;
            PdfSignLib.PdfSignImpl impl = new PdfSignLib.PdfSignImpl();
            impl.SyncSignLogCache();

        }

        /// <summary>
        /// Each URL in SignLogUrlList is tried in order, and the loop stops at the first one that
        /// returns HTTP 200 with JSON that parses and holds ServerTime. If none succeeds, no
        /// message is shown and the config is left as it was.
        /// </summary>
        private void btn_sign_server_time_Click(object sender, EventArgs e)
        {
            try
            {
                foreach (string SignLogUrl in _appConfig.SignLogUrlList)
                {
                    // The static URL is set for each candidate before the request is built. After
                    // the loop it still holds the last URL tried, even if none answered.
                    ServerURLConfig.SERVER_URL = SignLogUrl;
                    HttpHelper http = new HttpHelper();
                    HttpItem item = new HttpItem()
                    {
                        URL = @ServerURLConfig.ZyURIServerTime,//URL     必需项    
                        Encoding = Encoding.UTF8,//编码格式（utf-8,gb2312,gbk）     可选项 默认类会自动识别    

                        Method = "GET",//URL     可选项 默认为Get   
                    };
                    HttpResult result = http.GetHtml(item);
                    // A status other than 200 moves straight on to the next URL.
                    if (result.StatusCode == HttpStatusCode.OK)
                    {
                        string jRes = result.Html;
                        BladexReturnValBase<Dictionary<string, object>> bjson_time = null;
                        try
                        {
                            // Malformed JSON is swallowed, leaving the value null, so that URL is
                            // skipped like one that gave a bad status.
                            bjson_time = JsonConvert.DeserializeObject<BladexReturnValBase<Dictionary<string, object>>>(jRes);
                        }
                        catch (JsonException)
                        {
                        }
                        if (bjson_time != null && bjson_time.data != null && bjson_time.data.ContainsKey("ServerTime"))
                        {
                            Dictionary<string, object> data = bjson_time.data;
                            // The cast throws if the value is not a string. The catch below
                            // reports that case, and the remaining URLs are not tried.
                            string serverTime = (String)data["ServerTime"];
                            //更新记录日志服务器地址
                            if (data.ContainsKey("ServerUrl"))
                            {
                                // The comma list replaces the whole URL list; "a,b" becomes two
                                // entries. Array.Clear empties the array being looped over, but
                                // the break below ends the loop before it is read again.
                                string[] serverUrlArr = ((String)data["ServerUrl"]).Split(',');
                                if (serverUrlArr != null && serverUrlArr.Length > 0)
                                {
                                    Array.Clear(_appConfig.SignLogUrlList, 0, _appConfig.SignLogUrlList.Length);
                                    _appConfig.SignLogUrlList = serverUrlArr;
                                }
                            }
                            //更新签章系统官网地址
                            if (data.ContainsKey("SignSysUrl")&&!string.IsNullOrEmpty((String)data["SignSysUrl"]))
                            {
                                // Only present, non-empty values overwrite the config, so a
                                // missing or blank field keeps its old value.
                                _appConfig.SignSysUrl = (String)data["SignSysUrl"];
                            }
                            //更新签章系统logo
                            if (data.ContainsKey("SignSysLogoUrl")&&!string.IsNullOrEmpty((String)data["SignSysLogoUrl"]))
                            {
                                _appConfig.SignSysLogoUrl = (String)data["SignSysLogoUrl"];
                            }
                            //更新签章系统二维码
                            if (data.ContainsKey("SignSysErCodeUrl")&&!string.IsNullOrEmpty((String)data["SignSysErCodeUrl"]))
                            {
                                _appConfig.SignSysErCodeUrl = (String)data["SignSysErCodeUrl"];
                            }
                            //更新签章系统版本
                            if (data.ContainsKey("SignSysVersion")&&!string.IsNullOrEmpty((String)data["SignSysVersion"]))
                            {
                                _appConfig.SignSysVersion = (String)data["SignSysVersion"];
                            }
                            //记录最近一次访问的域名配置文件
                            _appConfig.SignLogUrl = SignLogUrl;
                            // Saves the new URLs and product fields, together with the URL that
                            // answered, before the time is shown. The left bar labels are not
                            // refreshed here.
                            _appConfig.Save();
                            MessageBox.Show("服务器时间:" + serverTime);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the request, the casts or the save are logged and shown, and they
                // end the loop.
                MyLog.WritLog("获取可用服务器资源失败:" + ex.Message);
                MessageBox.Show("获取可用服务器资源失败:" + ex.Message);
            }

        }
    }
}
