using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using JhManager;
using Zalriza.License;
using Zalriza.SESeal;

namespace JhSeal_V1
{
    [ComSourceInterfaces(typeof(IComEvents))]
    [Guid("C0D9004F-56DA-4F5D-BFDE-95FC72B84BC9")]
    public class JhSeal_V2 : UserControl, IObjectSafety
    {
        public delegate void MoveHandler(string sealCtrlId, string x, string y);

        public delegate void NotifyHandler(string sealCtrlId, string msg);
        
        private bool m_bIsShowFlag;
        private string m_strWidth = "10";
        private string m_strHeight = "10";
        private Point m_ptTipDisPos;
        private ToolTip m_tip = new ToolTip();
        private Point mouseOff;
        private bool leftFlag;
        private string m_strTip = "";
        private bool m_bLockFlag;
        private DisForm m_frmDis;
        private Bitmap m_bmSeal;
        private Point myPoint;
        private string m_strAsnBase64 = "";
        private string m_sealCtrlId = "";
        private Bitmap m_bmMainBk;
        private IContainer components;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem 印章锁定ToolStripMenuItem;
        private ToolStripMenuItem 解除印章锁定ToolStripMenuItem;
        private ToolStripMenuItem 检查印章ToolStripMenuItem;
        private ToolStripMenuItem 删除印章ToolStripMenuItem;
        private ToolStripMenuItem 关于ToolStripMenuItem;
        private Timer timer3;
        private PictureBox pictureBox1;
        private Timer timer4;
        private Timer timer1;
        private Timer timer2;
        private Timer timer5;
        private Timer timer6;
        public event NotifyHandler OnNotify;

        public event MoveHandler OnMove;

        public void GetInterfacceSafyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            pdwSupportedOptions = 1;
            pdwEnabledOptions = 2;
        }

        public void SetInterfaceSafetyOptions(int riid, int dwOptionsSetMask, int dwEnabledOptions)
        {
        }

        public JhSeal_V2()
        {
            InitializeComponent();
            pictureBox1.BackColor = Color.Transparent;
            印章锁定ToolStripMenuItem.Click += ToolStripMenuItem_ClickEvent;
            解除印章锁定ToolStripMenuItem.Click += ToolStripMenuItem_ClickEvent;
            检查印章ToolStripMenuItem.Click += ToolStripMenuItem_ClickEvent;
            删除印章ToolStripMenuItem.Click += ToolStripMenuItem_ClickEvent;
            关于ToolStripMenuItem.Click += ToolStripMenuItem_ClickEvent;
        }

        private void JhSeal_V2_Load(object sender, EventArgs e)
        {
        }

        private void ToolStripMenuItem_ClickEvent(object sender, EventArgs e)
        {
            ToolStripMenuItem toolStripMenuItem = (ToolStripMenuItem)sender;
            if (toolStripMenuItem.Text == "印章锁定")
            {
                m_bLockFlag = true;
                return;
            }
            if (toolStripMenuItem.Text == "解除印章锁定")
            {
                m_bLockFlag = false;
                return;
            }
            if (toolStripMenuItem.Text == "检查印章")
            {
                if (OnNotify != null)
                {
                    OnNotify(m_sealCtrlId, toolStripMenuItem.Text);
                }
                return;
            }
            if (toolStripMenuItem.Text == "删除印章")
            {
                if (OnNotify != null)
                {
                    OnNotify(m_sealCtrlId, toolStripMenuItem.Text);
                }
                return;
            }
            if (toolStripMenuItem.Text == "关于")
            {
                frm关于 frm关于 = new frm关于();
                frm关于.ShowDialog();
            }
        }

        public bool Jh_Signature(string strOperCode, string strOrgData, string sealCtrlId)
        {
            JObject jObject = (JObject)JsonConvert.DeserializeObject(SESealOper.VerifyUsbKeyAuth());
            bool result = false;
            m_strAsnBase64 = "";
            if (jObject != null && jObject["Code"].ToString() == "0")
            {
                string devName = jObject["DevName"].ToString();
                string cspName = jObject["CspName"].ToString();
                string containerName = jObject["ContainerName"].ToString();
                byte[] bytes = Encoding.Default.GetBytes(strOrgData);
                jObject = (JObject)JsonConvert.DeserializeObject(SESealOper.SESealSign_Signature(devName, cspName, containerName, bytes, bytes.Length));
                if (jObject != null && jObject["Code"].ToString() == "0")
                {
                    byte[] asnData = Convert.FromBase64String(jObject["Data"].ToString());
                    m_strAsnBase64 = jObject["Data"].ToString();
                    string picData = "";
                    if (Jh_AsnToPicData(asnData, ref picData))
                    {
                        Pic_Display(picData, true);
                        string strTipText = "";
                        Jh_MakeTipText(asnData, ref strTipText);
                        ShowTip(strTipText);
                    }
                    result = true;
                }
            }
            m_sealCtrlId = sealCtrlId;
            if (OnNotify != null)
            {
                OnNotify(m_sealCtrlId, "保存当前坐标");
            }
            return result;
        }

        public string Jh_GetAsnBase64Str()
        {
            return m_strAsnBase64;
        }

        public void Jh_SaveCurPos(string left, string top)
        {
        }

        public string Jh_GetCurPos_Left(string strOperCode)
        {
            return File.ReadAllLines(string.Format("data\\{0}.pos", strOperCode))[0];
        }

        public string Jh_GetCurPos_Top(string strOperCode)
        {
            return File.ReadAllLines(string.Format("data\\{0}.pos", strOperCode))[1];
        }

        public bool Jh_Verify(string strAsn, string strData, string sealCtrlId)
        {
            m_sealCtrlId = sealCtrlId;
            byte[] sESignatureData;
            try
            {
                sESignatureData = Convert.FromBase64String(strAsn);
            }
            catch (Exception ex)
            {
                MessageBox.Show("JhSeal->Jh_Verify->解析ASN文件错误:" + ex.Message);
                return false;
            }
            byte[] bytes = Encoding.Default.GetBytes(strData);
            string verifyResult = "";
            try
            {
                verifyResult = SESealOper.SESealSign_Verify(bytes, bytes.Length, sESignatureData, sESignatureData.Length);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Jh_Verify:" + ex.Message);
            }
            WaitForm waitForm = new WaitForm();
            waitForm.ShowDialog();
            JObject jObject = (JObject)JsonConvert.DeserializeObject(verifyResult);
            string strTipText = "";
            bool verified = true;
            if (jObject == null || jObject["Code"].ToString() != "0")
            {
                verified = false;
            }
            string picData = "";
            if (Jh_AsnToPicData(sESignatureData, ref picData))
            {
                Pic_Display(picData, verified);
            }
            else if (picData != "")
            {
                Pic_Display(picData, verified);
            }
            Jh_MakeTipText(sESignatureData, ref strTipText);
            if (verified)
            {
                strTipText = "文档验证无误.签章后没有被修改.\n" + strTipText;
            }
            else
            {
                strTipText = "文档验证有误.签章后被修改.\n" + strTipText;
            }
            ShowTip(strTipText);
            timer3.Interval = 1200;
            timer3.Start();
            return verified;
        }

        public bool Jh_Test_Dis(string strAsn, string strData, string sealCtrlId)
        {
            bool result = Jh_Verify(strAsn, strData, sealCtrlId);
            timer2.Interval = 500;
            timer2.Start();
            return result;
        }

        public string Jh_GetTipText()
        {
            return m_strTip;
        }

        public void Jh_Free()
        {
            try
            {
                pictureBox1.Image.Dispose();
                pictureBox1.Dispose();
                m_tip.Dispose();
            }
            catch
            {
            }
        }

        public void ReDisplay()
        {
            timer3.Interval = 50;
            timer3.Start();
        }

        private void Pic_Display(string picData, bool bRightFlag = true)
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.FromArgb(0, 0, 0, 0);
            Bitmap bitmap = new Bitmap(new MemoryStream(Convert.FromBase64String(picData)));
            if (!bRightFlag)
            {
                for (int i = 0; i < bitmap.Width; i++)
                {
                    for (int j = 0; j < bitmap.Height; j++)
                    {
                        Color pixel = bitmap.GetPixel(i, j);
                        int gray = (int)(pixel.R * 0.3 + pixel.G * 0.59 + pixel.B * 0.11);
                        Color color = Color.FromArgb(pixel.A, gray, gray, gray);
                        bitmap.SetPixel(i, j, color);
                    }
                }
            }
            m_bmSeal = bitmap;
            timer3.Interval = 600;
            timer3.Start();
        }

        public string Jh_GetPicWidth()
        {
            return m_strWidth;
        }

        public string Jh_GetPicHeight()
        {
            return m_strHeight;
        }

        private bool Jh_AsnToPicData(byte[] asnData, ref string picData)
        {
            byte[] xmlBuffer = new byte[65536];
            if (!CardApi.SESealParse_SESignatureDataASNToXml(asnData, asnData.Length, ref xmlBuffer[0]))
            {
                return false;
            }
            string xmlStr = Encoding.UTF8.GetString(xmlBuffer).Trim('\0');
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xmlStr);
            XmlNodeList dataNodes = ((XmlElement)xmlDocument.GetElementsByTagName("picture").Item(0)).GetElementsByTagName("data");
            if (dataNodes != null && dataNodes.Count > 0)
            {
                XmlElement xmlElement;
                if ((xmlElement = (XmlElement)dataNodes.Item(0)) != null)
                {
                    picData = xmlElement.InnerText;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        private bool Jh_MakeTipText(byte[] asnData, ref string strTipText)
        {
            byte[] xmlBuffer = new byte[65536];
            if (!CardApi.SESealParse_SESignatureDataASNToXml(asnData, asnData.Length, ref xmlBuffer[0]))
            {
                return false;
            }
            string xmlStr = Encoding.UTF8.GetString(xmlBuffer).Trim('\0');
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xmlStr);
            string signTime = xmlDocument.SelectSingleNode("//timeInfo").InnerText;
            string esID = xmlDocument.SelectSingleNode("//esealInfo//esID").InnerText;
            string sealName = xmlDocument.SelectSingleNode("//esealInfo//property//name").InnerText;
            string enterprise = xmlDocument.SelectSingleNode("//extDatas//PhysicalSealInfo//enterprise").InnerText;
            string legalPerson = xmlDocument.SelectSingleNode("//legalPerson").InnerText;
            strTipText = string.Format("签章时间:{0}\n印章序列号:{1}\n电子印章名称:{2}\n印章所属企业:{3}\n使用者:{4}\n签章来源:{5}", signTime, esID, sealName, enterprise, legalPerson, "WEB服务器");
            return true;
        }

        private void ShowTip(string strTip)
        {
            m_tip.SetToolTip(this, strTip);
            m_strTip = strTip;
            if (strTip == "")
            {
                m_tip.ShowAlways = false;
            }
            else
            {
                m_tip.ShowAlways = true;
            }
            m_bIsShowFlag = true;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            timer1.Stop();
            m_tip.Show(m_strTip, this, m_ptTipDisPos.X, m_ptTipDisPos.Y);
        }

        private void timer2_Tick(object sender, EventArgs e)
        {
            timer2.Stop();
            new frm检查印章
            {
                m_strTipTxt = m_strTip
            }.ShowDialog();
            timer3.Interval = 600;
            timer3.Start();
        }

        private void timer3_Tick(object sender, EventArgs e)
        {
            timer3.Stop();
            pictureBox1.Visible = false;
            pictureBox1.Invalidate();
            pictureBox1.Refresh();
            Visible = false;
            Invalidate();
            Refresh();
            timer4.Interval = 50;
            timer4.Start();
        }

        public static Bitmap captureScreen(int x, int y, int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(new Point(x, y), new Point(0, 0), bitmap.Size);
                graphics.Dispose();
            }
            return bitmap;
        }

        private void timer4_Tick(object sender, EventArgs e)
        {
            timer4.Stop();
            pictureBox1.Left = 0;
            pictureBox1.Top = 0;
            pictureBox1.Width = Width;
            pictureBox1.Height = Height;
            pictureBox1.Image = m_bmSeal;
            pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            pictureBox1.Invalidate();
            pictureBox1.Refresh();
            Point location = PointToScreen(pictureBox1.Location);
            Bitmap bitmap = captureScreen(location.X, location.Y, pictureBox1.Width, pictureBox1.Height);
            try
            {
                BackgroundImage.Dispose();
            }
            catch
            {
            }
            BackgroundImage = bitmap;
            Visible = true;
            Invalidate();
            Refresh();
            Invalidate();
            Refresh();
            Invalidate();
            Refresh();
            pictureBox1.Visible = true;
            pictureBox1.Refresh();
            pictureBox1.Refresh();
            pictureBox1.Refresh();
        }

        private void pictureBox1_MouseDown_1(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                if (m_bLockFlag)
                {
                    印章锁定ToolStripMenuItem.Enabled = false;
                    解除印章锁定ToolStripMenuItem.Enabled = true;
                }
                else
                {
                    印章锁定ToolStripMenuItem.Enabled = true;
                    解除印章锁定ToolStripMenuItem.Enabled = false;
                }
                contextMenuStrip1.Show(Control.MousePosition.X, Control.MousePosition.Y);
            }
            else if (e.Button == MouseButtons.Left)
            {
                if (m_bLockFlag)
                {
                    return;
                }
                mouseOff = new Point(Control.MousePosition.X, Control.MousePosition.Y);
                if (OnNotify != null)
                {
                    OnNotify(m_sealCtrlId, "拖动开始");
                }
                pictureBox1.Visible = false;
                pictureBox1.Invalidate();
                pictureBox1.Refresh();
                Visible = false;
                Invalidate();
                Refresh();
                timer1.Stop();
                m_tip.Hide(this);
                timer5.Interval = 100;
                timer5.Start();
            }
        }

        private void timer5_Tick(object sender, EventArgs e)
        {
            timer5.Stop();
            if (m_bmMainBk != null)
            {
                try
                {
                    m_bmMainBk.Dispose();
                    m_bmMainBk = null;
                }
                catch
                {
                }
            }
            m_bmMainBk = captureScreen(0, 0, Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
            Visible = true;
            Invalidate();
            Refresh();
            Invalidate();
            Refresh();
            Invalidate();
            Refresh();
            pictureBox1.Visible = true;
            pictureBox1.Invalidate();
            pictureBox1.Refresh();
            leftFlag = true;
        }

        public void Jh_MouseMoveEnd(int screenLeft, int screenTop)
        {
            Rectangle rect = new Rectangle();
            Point location = PointToScreen(pictureBox1.Location);
            rect.X = location.X;
            rect.Y = location.Y;
            rect.Width = pictureBox1.Width;
            rect.Height = pictureBox1.Height;
            if (m_bmMainBk != null)
            {
                Bitmap bmp = m_bmMainBk.Clone(rect, m_bmMainBk.PixelFormat);
                try
                {
                    BackgroundImage.Dispose();
                }
                catch
                {
                }
                BackgroundImage = bmp;
            }
        }

        private void pictureBox1_MouseUp_1(object sender, MouseEventArgs e)
        {
            leftFlag = false;
            if (m_bmMainBk != null)
            {
                try
                {
                    m_bmMainBk.Dispose();
                    m_bmMainBk = null;
                }
                catch
                {
                }
            }
            if (m_sealCtrlId != "" && OnNotify != null)
            {
                OnNotify(m_sealCtrlId, "保存当前坐标");
            }
        }

        private void pictureBox1_MouseMove_1(object sender, MouseEventArgs e)
        {
            if (!leftFlag && m_bIsShowFlag)
            {
                m_ptTipDisPos.X = e.X;
                m_ptTipDisPos.Y = e.Y;
                timer1.Start();
            }
            if (!leftFlag || m_bLockFlag)
            {
                return;
            }
            Point mousePosition = Control.MousePosition;
            mousePosition.X = mousePosition.X - mouseOff.X;
            mousePosition.Y = mousePosition.Y - mouseOff.Y;
            if (Math.Abs(mousePosition.X) >= 100 || Math.Abs(mousePosition.Y) >= 100)
            {
                mouseOff = new Point(Control.MousePosition.X, Control.MousePosition.Y);
                if (OnNotify != null)
                {
                    OnNotify(m_sealCtrlId, "拖动开始");
                }
                mousePosition.X = Control.MousePosition.X - mouseOff.X;
                mousePosition.Y = Control.MousePosition.Y - mouseOff.Y;
            }
            if (OnMove != null)
            {
                OnMove(m_sealCtrlId, mousePosition.X.ToString(), mousePosition.Y.ToString());
            }
            if (m_bIsShowFlag)
            {
                timer1.Stop();
                m_tip.Hide(this);
            }
        }

        private void pictureBox1_MouseLeave_1(object sender, EventArgs e)
        {
            if (m_bIsShowFlag)
            {
                timer1.Stop();
                m_tip.Hide(this);
            }
            if (leftFlag)
            {
                leftFlag = false;
            }
        }

        private void timer6_Tick(object sender, EventArgs e)
        {
            timer6.Stop();
            try
            {
                SendKeys.SendWait("{Enter}");
            }
            catch
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            contextMenuStrip1 = new ContextMenuStrip(components);
            印章锁定ToolStripMenuItem = new ToolStripMenuItem();
            解除印章锁定ToolStripMenuItem = new ToolStripMenuItem();
            检查印章ToolStripMenuItem = new ToolStripMenuItem();
            删除印章ToolStripMenuItem = new ToolStripMenuItem();
            关于ToolStripMenuItem = new ToolStripMenuItem();
            timer3 = new Timer(components);
            pictureBox1 = new PictureBox();
            timer4 = new Timer(components);
            timer1 = new Timer(components);
            timer2 = new Timer(components);
            timer5 = new Timer(components);
            timer6 = new Timer(components);
            contextMenuStrip1.SuspendLayout();
            ((ISupportInitialize)pictureBox1).BeginInit();
            SuspendLayout();
            contextMenuStrip1.ImageScalingSize = new Size(20, 20);
            contextMenuStrip1.Items.AddRange(new ToolStripItem[5] { 印章锁定ToolStripMenuItem, 解除印章锁定ToolStripMenuItem, 检查印章ToolStripMenuItem, 删除印章ToolStripMenuItem, 关于ToolStripMenuItem });
            contextMenuStrip1.Name = "contextMenuStrip1";
            contextMenuStrip1.Size = new Size(175, 134);
            印章锁定ToolStripMenuItem.Name = "印章锁定ToolStripMenuItem";
            印章锁定ToolStripMenuItem.Size = new Size(174, 26);
            印章锁定ToolStripMenuItem.Text = "印章锁定";
            解除印章锁定ToolStripMenuItem.Name = "解除印章锁定ToolStripMenuItem";
            解除印章锁定ToolStripMenuItem.Size = new Size(174, 26);
            解除印章锁定ToolStripMenuItem.Text = "解除印章锁定";
            检查印章ToolStripMenuItem.Name = "检查印章ToolStripMenuItem";
            检查印章ToolStripMenuItem.Size = new Size(174, 26);
            检查印章ToolStripMenuItem.Text = "检查印章";
            删除印章ToolStripMenuItem.Name = "删除印章ToolStripMenuItem";
            删除印章ToolStripMenuItem.Size = new Size(174, 26);
            删除印章ToolStripMenuItem.Text = "删除印章";
            关于ToolStripMenuItem.Name = "关于ToolStripMenuItem";
            关于ToolStripMenuItem.Size = new Size(174, 26);
            关于ToolStripMenuItem.Text = "关于";
            timer3.Tick += timer3_Tick;
            pictureBox1.BackColor = Color.Transparent;
            pictureBox1.Location = new Point(3, 3);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(169, 154);
            pictureBox1.TabIndex = 2;
            pictureBox1.TabStop = false;
            pictureBox1.MouseDown += pictureBox1_MouseDown_1;
            pictureBox1.MouseLeave += pictureBox1_MouseLeave_1;
            pictureBox1.MouseMove += pictureBox1_MouseMove_1;
            pictureBox1.MouseUp += pictureBox1_MouseUp_1;
            timer4.Tick += timer4_Tick;
            timer1.Interval = 200;
            timer1.Tick += timer1_Tick;
            timer2.Interval = 200;
            timer2.Tick += timer2_Tick;
            timer5.Tick += timer5_Tick;
            timer6.Tick += timer6_Tick;
            base.AutoScaleDimensions = new SizeF(8f, 15f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.Controls.Add(pictureBox1);
            base.Name = "JhSeal_V2";
            base.Size = new Size(180, 180);
            base.Load += JhSeal_V2_Load;
            contextMenuStrip1.ResumeLayout(false);
            ((ISupportInitialize)pictureBox1).EndInit();
            ResumeLayout(false);
        }
    }
}
