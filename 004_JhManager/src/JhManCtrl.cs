/*
 * Manages the seals placed on a contract document for a host page, keeping seal records in memory
 * and syncing them with an HTTP JSON service. Most JhMan_ methods look up or change records in
 * m_htSeal, keyed by htbh + yzh, post a request object through PostUrl, and hand UI work back to
 * the host through the events declared in the designer partial. A seal goes through Start, then
 * Success or Fail once the host reports how it went. Init loads and verifies saved seals, and
 * SavePos and WindowResize move seals relative to a reference point. Init and WindowResize block,
 * pumping messages, until the host calls JhMan_OnVerifyFinished or JhMan_OnRePosFinished.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using Zalriza.Common;

namespace JhManager
{
    /// <summary>
    /// 控件基本信息类(控件内部使用)
    /// </summary>
    class SealInfoClass
    {
        /// <summary>
        /// Every field starts as an empty string, so a record built in Init, which leaves htbt and
        /// htnr empty, still serializes without nulls.
        /// </summary>
        public string htbh = "";
        public string yzh = "";
        public string wdlx = "";
        /// <summary>
        /// Empty from Start until JhMan_Seal_Success stores the seal ciphertext the host reports;
        /// Init fills it from the server's record instead.
        /// </summary>
        public string asn = "";
        public string htbt = "";
        public string htnr = "";
        /// <summary>
        /// Coordinates are kept as strings and parsed with Convert.ToInt16 in Init and
        /// JhMan_WindowResize, so they must be whole numbers from -32768 to 32767 or the parse
        /// throws.
        /// </summary>
        public string dispos_top = "";
        public string dispos_left = "";
        /// <summary>
        /// Built as "seal" followed by the 32 hex digits of a fresh Guid in "N" format; it is how
        /// the host names the seal's UI object and how Del, SavePos and Verify find the record.
        /// </summary>
        public string sealCtrlId = "";
        /// <summary>
        /// The host's reference point at the time the position was recorded; later moves shift the
        /// seal by how far the reference has moved from these values.
        /// </summary>
        public string ckzb_left = "";
        public string ckzb_top = "";
    }

    #region 报文定义
    /// <summary>
    /// Request bodies are serialized with JsonConvert, so property names become JSON keys exactly
    /// as written and Code selects the server operation.
    /// </summary>
    class SealGet_10000
    {
        public string Code { get; set; }
        public string htbh { get; set; }
    }

    /// <summary>
    /// Sent by JhMan_Seal_Success; asn is URL-encoded before it is placed here.
    /// </summary>
    class SealSeal_10010
    {
        public string Code { get; set; }
        public string htbh { get; set; }
        public string yzh { get; set; }
        public string wdlx { get; set; }
        public string asn { get; set; }
        public string htbt { get; set; }
        public string htnr { get; set; }
        public string dispos_top { get; set; }
        public string dispos_left { get; set; }
        public string ckzb_left { get; set; }
        public string ckzb_top { get; set; }
    }

    /// <summary>
    /// Sent by JhMan_Seal_Del; the server is expected to reply with Result "200" or "201" for the
    /// local record to be dropped.
    /// </summary>
    class SealDel_10100
    {
        public string Code { get; set; }
        public string htbh { get; set; }
        public string yzh { get; set; }
    }

    /// <summary>
    /// Sent by JhMan_Seal_SavePos with the new position and the current reference point; the reply
    /// is not read.
    /// </summary>
    class SealSavePos_11000
    {
        public string Code { get; set; }
        public string htbh { get; set; }
        public string yzh { get; set; }
        public string wdlx { get; set; }
        public string dispos_top { get; set; }
        public string dispos_left { get; set; }
        public string ckzb_left { get; set; }
        public string ckzb_top { get; set; }
    }

    /// <summary>
    /// Sent by JhMan_Seal_Verify; a "200" reply must also carry an "asn" key.
    /// </summary>
    class SealVerify_10011
    {
        public string Code { get; set; }
        public string htbh { get; set; }
        public string yzh { get; set; }
    }

    /// <summary>
    /// One saved seal in the reply to the code "10000" request, read in JhMan_Seal_Init.
    /// </summary>
    class SealInfo_Detail
    {
        public string htbh { get; set; }
        public string yzh { get; set; }
        public string wdlx { get; set; }
        public string asn { get; set; }
        public string dispos_top { get; set; }
        public string dispos_left { get; set; }
        public string ckzb_left { get; set; }
        public string ckzb_top { get; set; }

    }

    /// <summary>
    /// Result is compared with "200"; Dispatcher is walked only when it matches.
    /// </summary>
    class SealInfo_Total
    {
        public string Result { get; set; }
        public List<SealInfo_Detail> Dispatcher { get; set; }
    }

    #endregion

    /// <summary>
    /// 控件在面向COM环境下的事件定义接口
    /// </summary>
    [Guid("A43874D0-6336-46AF-87DD-F512B84EDB8B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IComEvents
    {
        /// <summary>
        /// Each DispId names a method the COM host can sink; the names match the events in
        /// JhManCtrl so ComSourceInterfaces can raise them to script.
        /// </summary>
        [DispId(1)]
        void OnSeal(string czm, string yznr,
            string dispos_top, string dispos_left, string sealCtrlId);//盖章回调
        /// <summary>
        /// Returns a bool to the caller: Start treats false as a damaged seal, while Init and
        /// Verify ignore the result.
        /// </summary>
        [DispId(2)]
        bool OnVerify(string yznr, string asn, string sealCtrlId,
            string dispos_top, string dispos_left, bool dlgFlag);     //验章回调
        [DispId(3)]
        void OnDelSeal(string sealCtrlId);                             //删除印章回调
        [DispId(4)]
        void OnRePos(string sealCtrlId, string dispos_top,
            string dispos_left);                                       //印章重定位回调
        /// <summary>
        /// Both getters return the host's current reference point, read before a position is stored
        /// or recomputed.
        /// </summary>
        [DispId(5)]
        int OnGetCkzb_Left();                                          //获取参考坐标left回调
        [DispId(6)]
        int OnGetCkzb_Top();                                           //获取参考坐标top回调
    }

    /// <summary>
    /// ActiveX控件安全性接口
    /// </summary>
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        /// <summary>
        /// The Guid above is the IID of the standard ActiveX IObjectSafety interface, and the
        /// layout is IUnknown-based, so the host calls these methods by slot order rather than by
        /// name.
        /// </summary>
        void GetInterfacceSafyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions);
        void SetInterfaceSafetyOptions(int riid, int dwOptionsSetMask, int dwEnabledOptions);
    }

    /// <summary>
    /// JhManCtrl控件类 
    /// </summary>
    [ComSourceInterfaces(typeof(IComEvents))]
    [Guid("CCAFC8C8-4F1D-4347-92D5-6451D99FC218")]
    public partial class JhManCtrl : UserControl, IObjectSafety
    {
        /// <summary>
        /// ActiveX控件初始化时会调用此方法，用于设置控件安全性编译
        /// </summary>
        public void GetInterfacceSafyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            // The same fixed values are reported whatever interface id riid names.
            pdwSupportedOptions = 1;
            pdwEnabledOptions = 2;

        }

        /// <summary>
        /// ActiveX控件初始化时会调用此方法，用于设置控件安全性编译
        /// </summary>
        public void SetInterfaceSafetyOptions(int riid, int dwOptionsSetMask, int dwEnabledOptions)
        {

        }

        /// <summary>
        /// 测试方法
        /// </summary>
        public void TTT()
        {
            // Shows a fixed message and touches no seal state.
            MessageBox.Show("管理测试123456");
        }


        /// <summary>
        /// 在ActiveX控件被IE创建调用这个方法完成构造
        /// </summary>
        public JhManCtrl()
        {
            // Field initializers, including the default serverUrl, run before this body, so the
            // ini value below overrides them.
            InitializeComponent();

            // The ini file is looked up in the folder of the assembly's CodeBase location, not the
            // process's working folder.
            IniHelper.SetIniPath(Path.GetDirectoryName(new Uri(this.GetType().Assembly.CodeBase).AbsolutePath) + "\\SESealSign.ini");
            string str = IniHelper.IniReadValue("SYS", "htmlsignurl");
            // An empty or missing htmlsignurl entry leaves the built-in serverUrl in place.
            if (str.Length > 0)
            {
                serverUrl = str;
            }
        }

        /// <summary>
        /// ActiveX控件被释放时调用这个方法
        /// </summary>
        ~JhManCtrl()
        {
        }




        //////////////////////////////////////////////////////////////////////////
        // 以下是对外提供的接口
        //////////////////////////////////////////////////////////////////////////

        //控件加载执行
        private void JhManCtrl_Load(object sender, EventArgs e)
        {
        }


        //SESealSign印章基本信息HashTable
        Hashtable m_htSeal = new Hashtable();

        //印章服务端URL
        string serverUrl = "http://203.0.113.10:8080/JhSESealAdmin/api/htmlsign";

        //参考坐标用于重定位
        Point[] m_arrCkzb_Pos = new Point[10];

        //参考坐标对应的印章id
        string[] m_arrCkzb_SealId = new string[10];

        //窗体左坐标
        private int m_WindowSize_left = 0;
        //窗体上坐标
        private int m_WindowSize_top = 0;

        /// <summary>
        /// Set to 0 here and not read by any method in this class.
        /// </summary>
        private int m_iPrevNewLeft = 0;
        private int m_iPrevNewTop = 0;

        /// <summary>
        /// 印章盖章启动函数
        /// </summary>
        /// <param name="htbh">合同编号</param>
        /// <param name="yzh">验章号</param>
        /// <param name="wdlx">文档类型</param>
        /// <param name="htbt">合同标题</param>
        /// <param name="htnr">合同内容</param>
        /// <param name="dispos_top">印章位置顶部坐标</param>
        /// <param name="dispos_left">印章位置左部坐标</param>
        public int JhMan_Seal_Start(string htbh, string yzh, string wdlx,
            string htbt, string htnr, string dispos_top, string dispos_left)
        {
            // The key is a plain concatenation with no separator, so htbh "A1" with yzh "2" and
            // htbh "A" with yzh "12" share the key "A12".
            string czKey = htbh + yzh;
            // Returns 1 without raising any event when this seal is already recorded.
            if (m_htSeal.Contains(czKey))//之前已盖印章
            {
                return 1;
            }
            // Read before verification so the stored position is tied to the reference point at
            // placement time.
            int ckzb_left = OnGetCkzb_Left();
            int ckzb_top = OnGetCkzb_Top();

            //盖章之前先验章，确保验章结果真实
            bool bYzSuccessFlag = true;
            // Every existing seal is checked against the new htnr; one false from OnVerify is
            // enough to refuse the new seal.
            foreach (SealInfoClass info in m_htSeal.Values)
            {
                if (OnVerify(htnr, info.asn, info.sealCtrlId,
                    info.dispos_top, info.dispos_left, false) == false)
                {
                    bYzSuccessFlag = false;
                }
            }

            if (bYzSuccessFlag == false)//部分印章已损坏
            {
                // Nothing is added and OnSeal is not raised, so a later Success or Fail for this
                // key returns 1.
                return 2;
            }

            //盖章
            SealInfoClass sealInfo = new SealInfoClass();
            sealInfo.htbh = htbh;
            sealInfo.yzh = yzh;
            sealInfo.wdlx = wdlx;
            sealInfo.htbt = htbt;
            sealInfo.htnr = htnr;
            sealInfo.dispos_top = dispos_top;
            sealInfo.dispos_left = dispos_left;
            sealInfo.asn = "";

            sealInfo.ckzb_left = ckzb_left.ToString();
            sealInfo.ckzb_top = ckzb_top.ToString();
            sealInfo.sealCtrlId = string.Format("seal{0}", Guid.NewGuid().ToString("N"));

            // The record is stored before OnSeal is raised so that the host's answer,
            // JhMan_Seal_Success or JhMan_Seal_Fail called with the czm value, finds it by the
            // same key.
            m_htSeal.Add(czKey, sealInfo);

            //调用UI盖章
            OnSeal(sealInfo.htbh + sealInfo.yzh, sealInfo.htnr,
                sealInfo.dispos_top, sealInfo.dispos_left, sealInfo.sealCtrlId);

            // 0 only means the host was asked to place the seal; the seal is saved on the server
            // later, in JhMan_Seal_Success.
            return 0;
        }

        /// <summary>
        /// 印章盖章成功调用函数
        /// </summary>
        /// <param name="czmkey">操作码</param>
        /// <param name="asn">盖章成功印章密文</param>
        public int JhMan_Seal_Success(string czmkey, string asn)
        {
            // czmkey must be the htbh + yzh string passed to OnSeal by JhMan_Seal_Start.
            if (!m_htSeal.Contains(czmkey)) //无印章操作码
            {
                return 1;
            }
            string htbh = "";
            string yzh = "";
            string wdlx = "";
            string htbt = "";
            string htnr = "";
            string dispos_top = "";
            string dispos_left = "";
            string ckzb_left = "";
            string ckzb_top = "";

            SealInfoClass curSeal = new SealInfoClass();
            // The Hashtable holds the record object, so setting asn here changes the stored record
            // even if the upload below fails.
            curSeal = (SealInfoClass)m_htSeal[czmkey];
            curSeal.asn = asn;

            htbh = curSeal.htbh;
            yzh = curSeal.yzh;
            wdlx = curSeal.wdlx;
            htbt = curSeal.htbt;
            htnr = curSeal.htnr;
            dispos_top = curSeal.dispos_top;
            dispos_left = curSeal.dispos_left;
            ckzb_left = curSeal.ckzb_left;
            ckzb_top = curSeal.ckzb_top;


            //印章上送服务器
            SealSeal_10010 s_10010 = new SealSeal_10010();
            s_10010.Code = "10010";
            s_10010.htbh = htbh;
            s_10010.yzh = yzh;
            s_10010.wdlx = wdlx;
            // The ciphertext is URL-encoded inside the JSON body, so the server receives the
            // encoded form.
            s_10010.asn = HttpUtility.UrlEncode(asn);
            s_10010.htbt = htbt;
            s_10010.htnr = htnr;
            s_10010.dispos_top = dispos_top;
            s_10010.dispos_left = dispos_left;
            s_10010.ckzb_left = ckzb_left;
            s_10010.ckzb_top = ckzb_top;

            string jsonStr = JsonConvert.SerializeObject(s_10010);
            string resultMsg = PostUrl(serverUrl, jsonStr);
            // An empty reply means PostUrl failed and has already shown its message; the record
            // stays in the table with its asn set.
            if (resultMsg == "")//不要显示错误信息提示，不利于用户操作
            {
                return 2;
            }
            JObject rObj = (JObject)JsonConvert.DeserializeObject(resultMsg);
            // Any Result other than "200" drops the local record, so the seal must be started
            // again.
            if (rObj != null && rObj["Result"].ToString() != "200")
            {
                m_htSeal.Remove(czmkey);
                return 3;
            }

            //正常返回
            return 0;
        }

        /// <summary>
        /// 印章盖章失败调用函数
        /// </summary>
        /// <param name="czmkey">操作码</param>
        public int JhMan_Seal_Fail(string czmkey)
        {
            if (!m_htSeal.Contains(czmkey)) //无印章操作码
            {
                return 1;
            }
            m_htSeal.Remove(czmkey);
            return 0;
        }

        /// <summary>
        /// 删除单一印章
        /// </summary>
        /// <param name="sealCtrlId">控件对象中印章动态对象Id</param>
        public int JhMan_Seal_Del(string sealCtrlId)
        {
            // Records are keyed by htbh + yzh, so finding one by sealCtrlId takes a linear scan of
            // the values.
            SealInfoClass delSeal = null;
            foreach (SealInfoClass info in m_htSeal.Values)
            {
                if (info.sealCtrlId == sealCtrlId)
                {
                    delSeal = info;
                    break;
                }
            }
            // An unknown id counts as success, which lets JhMan_Seal_DelAll continue without
            // stopping.
            if (delSeal == null) { return 0; }

            //删除服务器印章记录
            SealDel_10100 s_10100 = new SealDel_10100();
            s_10100.Code = "10100";
            s_10100.htbh = delSeal.htbh;
            s_10100.yzh = delSeal.yzh;

            string jsonStr = JsonConvert.SerializeObject(s_10100);
            string resultMsg = PostUrl(serverUrl, jsonStr);
            JObject rObj = (JObject)JsonConvert.DeserializeObject(resultMsg);
            // "200" and "201" both drop the local record and return 0; any other reply keeps it
            // and returns 1.
            if (rObj != null && rObj["Result"].ToString() == "200")//删除成功
            {
                m_htSeal.Remove(delSeal.htbh + delSeal.yzh);
                return 0;
            }
            else if (rObj != null && rObj["Result"].ToString() == "201")//策略阻止，可强制删除
            {
                m_htSeal.Remove(delSeal.htbh + delSeal.yzh);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// 删除控件所有印章
        /// </summary>
        public int JhMan_Seal_DelAll()
        {
            // The values are copied into an ArrayList first because JhMan_Seal_Del removes
            // entries, and changing a Hashtable while enumerating it throws.
            foreach (SealInfoClass info in new ArrayList(m_htSeal.Values))
            {
                JhMan_Seal_Del(info.sealCtrlId);

                // The host is told to remove the seal's UI whether or not the server deletion
                // succeeded.
                OnDelSeal(info.sealCtrlId);//调用删除印章回调函数
            }
            return 0;
        }

        /// <summary>
        /// 保存印章位置
        /// </summary>
        /// <param name="sealCtrlId"></param>
        /// <param name="top"></param>
        /// <param name="left"></param>
        public int JhMan_Seal_SavePos(string sealCtrlId, string top, string left)
        {
            SealInfoClass sealInfo = null;
            foreach (SealInfoClass info in m_htSeal.Values)
            {
                if (info.sealCtrlId == sealCtrlId)
                {
                    sealInfo = info;
                    break;
                }
            }
            // An unknown id returns 0 without contacting the server.
            if (sealInfo == null) { return 0; }

            int ckzb_left = OnGetCkzb_Left();
            int ckzb_top = OnGetCkzb_Top();

            // A new record replaces the old one under the same key, keeping sealCtrlId and asn but
            // taking the new position and the current reference point.
            SealInfoClass newSeal = new SealInfoClass();
            newSeal.htbh = sealInfo.htbh;
            newSeal.yzh = sealInfo.yzh;
            newSeal.wdlx = sealInfo.wdlx;
            newSeal.htbt = sealInfo.htbt;
            newSeal.htnr = sealInfo.htnr;
            newSeal.dispos_top = top;
            newSeal.dispos_left = left;
            newSeal.asn = sealInfo.asn;
            newSeal.sealCtrlId = sealInfo.sealCtrlId;
            newSeal.ckzb_left = ckzb_left.ToString();
            newSeal.ckzb_top = ckzb_top.ToString();

            // Remove then Add under one key; any exception is shown in a message box and the
            // method carries on to the upload.
            try
            {
                string czmkey = sealInfo.htbh + sealInfo.yzh;
                m_htSeal.Remove(czmkey);
                m_htSeal.Add(czmkey, newSeal);
            }
            catch (Exception e)
            {
                MessageBox.Show("JhMan_Seal_SavePos:" + e.Message);
            }

            SealSavePos_11000 s_11000 = new SealSavePos_11000();
            s_11000.Code = "11000";
            s_11000.htbh = sealInfo.htbh;
            s_11000.yzh = sealInfo.yzh;
            s_11000.wdlx = sealInfo.wdlx;
            s_11000.dispos_top = top;
            s_11000.dispos_left = left;
            s_11000.ckzb_left = ckzb_left.ToString();
            s_11000.ckzb_top = ckzb_top.ToString();

            string jsonStr = JsonConvert.SerializeObject(s_11000);
            // The reply is not inspected, so the method returns 0 even when the server rejects the
            // change or PostUrl returned an empty string.
            string resultMsg = PostUrl(serverUrl, jsonStr);

            return 0;
        }

        /// <summary>
        /// 印章验章
        /// </summary>
        /// <param name="yznr">验章内容</param>
        /// <param name="sealCtrlId">印章动态对象</param>
        /// <param name="dispos_top">印章顶部坐标</param>
        /// <param name="dispos_left">印章左部坐标</param>
        /// <returns></returns>
        public int JhMan_Seal_Verify(string yznr, string sealCtrlId, string dispos_top, string dispos_left)
        {
            SealInfoClass verifySeal = null;
            foreach (SealInfoClass info in m_htSeal.Values)
            {
                if (info.sealCtrlId == sealCtrlId)
                {
                    verifySeal = info;
                    break;
                }
            }
            // Return codes: 1 for an unknown id, 2 when PostUrl got no reply, 3 for a non-"200"
            // Result, and 0 once OnVerify has been raised.
            if (verifySeal == null) { return 1; }

            SealVerify_10011 s_10011 = new SealVerify_10011();
            s_10011.Code = "10011";
            s_10011.htbh = verifySeal.htbh;
            s_10011.yzh = verifySeal.yzh;

            //查询服务端印章密文
            string jsonStr = JsonConvert.SerializeObject(s_10011);
            string resultMsg = PostUrl(serverUrl, jsonStr);
            if (resultMsg == "")//不要显示错误信息提示，不利于用户操作
            {
                return 2;
            }

            JObject rObj = (JObject)JsonConvert.DeserializeObject(resultMsg);
            if (rObj == null || rObj["Result"].ToString() != "200")
            {
                return 3;
            }

            //返回ASN
            string asn = rObj["asn"].ToString();

            //验章回调
            OnVerify(yznr, asn, sealCtrlId, dispos_top, dispos_left, true);

            return 0;
        }

        /// <summary>
        /// 印章盖章初始化及验章
        /// </summary>
        /// <param name="htbh">合同编号</param>
        /// <param name="yznr">验章内容base64值</param>
        /// <returns></returns>
        public int JhMan_Seal_Init(string htbh, string yznr)
        {
            SealGet_10000 s_10000 = new SealGet_10000();
            s_10000.Code = "10000";
            s_10000.htbh = htbh;

            //查找服务端印章
            string jsonStr = JsonConvert.SerializeObject(s_10000);
            string resultMsg = PostUrl(serverUrl, jsonStr);
            if (resultMsg == "")//不要显示错误信息提示，不利于用户操作
            {
                return 1;
            }

            var root = JsonConvert.DeserializeObject<SealInfo_Total>(resultMsg);
            // A non-"200" Result returns 0, the same as success, and nothing is loaded or
            // verified.
            if (root.Result != "200") { return 0; }

            int ckzb_left = OnGetCkzb_Left();
            int ckzb_top = OnGetCkzb_Top();
            foreach (SealInfo_Detail detail in root.Dispatcher)
            {
                // Each saved position is shifted by how far the reference point moved; for
                // example, a saved ckzb_left 100 and dispos_left 250 with a current reference of
                // 130 give new_left 250 + (130 - 100) = 280.
                int ckzb_left1 = Convert.ToInt16(detail.ckzb_left);
                int ckzb_top1 = Convert.ToInt16(detail.ckzb_top);
                int newckzb_left1 = ckzb_left - ckzb_left1;
                int newckzb_top1 = ckzb_top - ckzb_top1;
                int new_left = Convert.ToInt16(detail.dispos_left) + newckzb_left1;
                int new_top = Convert.ToInt16(detail.dispos_top) + newckzb_top1;

                string czmKey = detail.htbh + detail.yzh;
                SealInfoClass newSeal = new SealInfoClass();
                newSeal.htbh = detail.htbh;
                newSeal.yzh = detail.yzh;
                newSeal.wdlx = detail.wdlx;
                newSeal.htbt = "";
                newSeal.htnr = "";
                newSeal.dispos_top = new_top.ToString();
                newSeal.dispos_left = new_left.ToString();
                newSeal.asn = detail.asn;
                // The server's reference values are kept unchanged, so JhMan_WindowResize later
                // measures shifts from those same values and adds them to the adjusted position.
                newSeal.ckzb_left = detail.ckzb_left;
                newSeal.ckzb_top = detail.ckzb_top;
                newSeal.sealCtrlId = string.Format("seal{0}", Guid.NewGuid().ToString("N"));

                // Seals already in the table, such as ones started in this session, keep their
                // existing record and sealCtrlId.
                if (m_htSeal.Contains(czmKey) == false)
                {
                    m_htSeal.Add(czmKey, newSeal);
                }
            }

            // Every record in the table, not only the ones just loaded, is verified against yznr.
            foreach (SealInfoClass info in m_htSeal.Values)
            {
                m_bOnVerifyFinishedFlag = false;
                OnVerify(yznr, info.asn, info.sealCtrlId,
                    info.dispos_top, info.dispos_left, false);
                // Blocks until the host calls JhMan_OnVerifyFinished, pumping window messages
                // every 50 ms so that call can arrive; if it never comes, the loop does not end.
                while (m_bOnVerifyFinishedFlag == false)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }
            }
            return 0;
        }

        /// <summary>
        /// 验章结束处理用于解决异步问题
        /// </summary>
        public void JhMan_OnVerifyFinished()
        {
            // Ends the wait inside JhMan_Seal_Init for the seal currently being verified.
            m_bOnVerifyFinishedFlag = true;
        }
        bool m_bOnVerifyFinishedFlag = false;

        /// <summary>
        /// 释放SESealSign会话列表中除啦在服务端已保存印章以外的印章
        /// </summary>
        public int JhMan_Seal_Free()//前端释放印章信息，不删除服务器，关联套打窗口关闭
        {
            // The host removes every seal's UI, then the table is emptied; the server is not
            // contacted, so saved seals return on the next JhMan_Seal_Init.
            foreach (SealInfoClass info in m_htSeal.Values)//调用删除印章回调函数
            {
                OnDelSeal(info.sealCtrlId);
            }
            m_htSeal.Clear();
            return 0;
        }

        /// <summary>
        /// 窗口重定位时重新定义印章坐标
        /// </summary>
        /// <param name="newCkzb_Left">新的参考坐标Left值</param>
        /// <param name="newCkzb_Top">新的参考坐标Top值</param>
        public void JhMan_WindowResize(int newCkzb_Left, int newCkzb_Top)
        {
            // The stored dispos and ckzb values are not updated here, so each call computes from
            // the same base; resizing twice to reference 130 moves a seal to the same place both
            // times.
            foreach (SealInfoClass info in m_htSeal.Values)
            {
                int ckzb_left1 = Convert.ToInt16(info.ckzb_left);
                int ckzb_top1 = Convert.ToInt16(info.ckzb_top);
                int newckzb_left1 = newCkzb_Left - ckzb_left1;
                int newckzb_top1 = newCkzb_Top - ckzb_top1;
                int new_left = Convert.ToInt16(info.dispos_left) + newckzb_left1;
                int new_top = Convert.ToInt16(info.dispos_top) + newckzb_top1;

                m_bRePosFinishedFlag = false;
                OnRePos(info.sealCtrlId, new_top.ToString(), new_left.ToString());
                // Waits for JhMan_OnRePosFinished before moving the next seal, in the same way as
                // the verification loop in Init.
                while (m_bRePosFinishedFlag == false)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }

            }

        }

        /// <summary>
        /// 重定位完成，用于解决异步问题
        /// </summary>
        public void JhMan_OnRePosFinished()
        {
            // Ends the wait inside JhMan_WindowResize for the seal currently being repositioned.
            m_bRePosFinishedFlag = true;
        }
        bool m_bRePosFinishedFlag = false;

        /// <summary>
        /// 获取屏幕上的left坐标
        /// </summary>
        public int JhMan_ScreenLeft()
        {
            // Converts the control's own top-left corner to screen coordinates, so the host can
            // use it as a reference point.
            Point p = new Point(0, 0);
            return this.PointToScreen(p).X;
        }

        /// <summary>
        /// 获取屏幕上的top坐标
        /// </summary>
        public int JhMan_ScreenTop()
        {
            Point p = new Point(0, 0);
            return this.PointToScreen(p).Y;
        }

        /// <summary>
        /// Post方法
        /// </summary>
        /// <param name="url"></param>
        /// <param name="postData"></param>
        /// <returns></returns>
        public string PostUrl(string url, string postData)
        {
            string responseData = "";
            try
            {
                // Each call makes one new request with a 10 second timeout and a UTF-8 JSON body.
                HttpWebRequest hwRequest = WebRequest.Create(url) as HttpWebRequest;

                hwRequest.Method = "POST";
                hwRequest.Timeout = 10000;
                hwRequest.ContentType = "application/json";
                byte[] postdatabytes = System.Text.Encoding.UTF8.GetBytes(postData);
                hwRequest.ContentLength = postdatabytes.Length;
                //创建请求流  
                using (Stream requestStream = hwRequest.GetRequestStream())
                {
                    //发送数据  
                    requestStream.Write(postdatabytes, 0, postdatabytes.Length);
                    // The using block would close the stream anyway; the explicit Close has no
                    // extra effect.
                    requestStream.Close();
                }
                //发送请求并获取相应回应数据  
                using (HttpWebResponse hwResponse = hwRequest.GetResponse() as HttpWebResponse)
                {
                    //直到request.GetResponse()程序才开始向目标网页发送Post请求  
                    using (StreamReader sr = new StreamReader(hwResponse.GetResponseStream(), System.Text.Encoding.UTF8))
                    {
                        //返回结果网页（html）代码  
                        responseData = sr.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a timeout, a refused connection or an HTTP error status,
                // shows a message and returns an empty string, which callers treat as no reply.
                MessageBox.Show("JhMan->服务器拒绝访问 ,PostUrl:" + e.Message);
                return "";
            }
            return responseData;
        }
    }
}
