/*
 * Shows a PIN prompt whose constructor fills branding labels from AppConfig and a logo image from
 * the application's base directory. A length check keeps OK disabled until four characters are
 * typed. OK or Enter stores the text in LastUserPinCode and closes with DialogResult.OK, and
 * Cancel closes with DialogResult.Cancel.
 */
using System;
using System.Security;
using System.Windows.Forms;
using CCWin;
using Zalriza.Common;

namespace Zalriza.Ga3ESeal
{
    public partial class InputPinCodeForm : CCSkinMain
    {
        /// <summary>
        /// 获取输入的PINCode
        /// </summary>
        public string LastUserPinCode { get; private set; }

        /// <summary>
        /// 用户口令或管理员口令
        /// </summary>
        public string m_passType = "用户口令";
        /// <summary>
        /// 应用程序配置信息
        /// </summary>
        private AppConfig _appConfig;

        /// <summary>
        /// 构造 InputPinCodeForm 类的新实例
        /// </summary>
        public InputPinCodeForm()
        {
            InitializeComponent();
            _appConfig = AppConfig.Load();
            // TextChanged is attached here, not in InitializeComponent, and without it the
            // designer-disabled OK button could never become enabled.
            this.txt_passwd.TextChanged += new System.EventHandler(this.txt_passwd_TextChanged);
            lbl_name.Text = _appConfig.AppName;
            link_lbl_sys_url.Text = _appConfig.SignSysUrl;
            lbl_copyright.Text = _appConfig.SignSysCopyRight;
            string ercode_path = System.AppDomain.CurrentDomain.BaseDirectory + "/" + "logo" + ".png";
            Zalriza.Common.ImageLoader.LoadImageFromFile(picBox_ercode, ercode_path);

        }

        private void btn_ok_Click(object sender, EventArgs e)
        {
            // LastUserPinCode is assigned only here, so after Cancel it is still null on a fresh
            // form.
            LastUserPinCode = this.txt_passwd.Text;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void txt_passwd_TextChanged(object sender, EventArgs e)
        {
            // For example, "123" leaves OK disabled and "1234" enables it, and deleting back to
            // three characters disables it again.
            if (this.txt_passwd.Text.Length < 4)
            {
                //禁用按钮
                this.btn_ok.Enabled = false;
                return;
            }

            this.btn_ok.Enabled = true;

        }

        private void btn_cancle_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void InputPinCodeForm_Load(object sender, EventArgs e)
        {
            // m_passType is applied in Load rather than the constructor, so a caller can change it
            // between construction and showing the form.
            label_passType.Text = m_passType;
        }

        private void txt_passwd_KeyDown(object sender, KeyEventArgs e)
        {
            // Checking btn_ok.Enabled keeps Enter from submitting a PIN shorter than four
            // characters.
            if (e.KeyCode == Keys.Enter && this.btn_ok.Enabled)
            {
                btn_ok_Click(sender, e);
            }
        }
    }
}
