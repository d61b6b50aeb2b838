/*
 * Modal credential dialog. OK and the Enter key copy the account and password into properties and
 * close with DialogResult.OK, and Cancel closes with DialogResult.Cancel. The OK button starts
 * disabled and is enabled only while the password has at least four characters. Callers can set
 * m_passType before showing the form; its Load handler copies it into the password label,
 * replacing the designer text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Zalriza.License
{
    public class LoginForm : CCWin.CCSkinMain
    {
        private System.Windows.Forms.TextBox txt_passwd;
        private System.Windows.Forms.Label label_passType;
        private System.Windows.Forms.Button btn_ok;

        public string Account { get; set; }
        /// <summary>
        /// Set only by the OK handler, so it stays null when the dialog is cancelled.
        /// </summary>
        public string Password { get; private set; }
        /// <summary>
        /// Read once in the Load handler, so changes after the form is shown have no effect.
        /// </summary>
        public string m_passType = "用户口令";
        private System.ComponentModel.IContainer components = null;

        public LoginForm()
        {
            InitializeComponent();
        }

        private void btn_ok_Click(object sender, EventArgs e)
        {
            Password = this.txt_passwd.Text;
            Account = txt_account.Text;
            DialogResult = DialogResult.OK;
            this.Close();
        }

        private void txt_passwd_TextChanged(object sender, EventArgs e)
        {
            // For example, three characters keep OK disabled and the fourth enables it.
            if (txt_passwd.Text.Length < 4)
            {
                btn_ok.Enabled = false;
            }
            else
            {
                btn_ok.Enabled = true;
            }
        }

        private void btn_cancle_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            this.Close();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 窗体设计器生成的代码

        private System.Windows.Forms.Button btn_cancle;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txt_account;


        private void InitializeComponent()
        {
            this.txt_passwd = new System.Windows.Forms.TextBox();
            this.label_passType = new System.Windows.Forms.Label();
            this.btn_ok = new System.Windows.Forms.Button();
            this.btn_cancle = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.txt_account = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // txt_passwd
            // 
            this.txt_passwd.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.txt_passwd.Location = new System.Drawing.Point(166, 109);
            this.txt_passwd.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.txt_passwd.Name = "txt_passwd";
            this.txt_passwd.PasswordChar = '●';
            this.txt_passwd.Size = new System.Drawing.Size(225, 44);
            this.txt_passwd.TabIndex = 0;
            this.txt_passwd.TextChanged += new System.EventHandler(this.txt_passwd_TextChanged);
            this.txt_passwd.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txt_passwd_KeyDown);
            // 
            // label_passType
            // 
            this.label_passType.AutoSize = true;
            this.label_passType.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label_passType.Location = new System.Drawing.Point(31, 112);
            this.label_passType.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label_passType.Name = "label_passType";
            this.label_passType.Size = new System.Drawing.Size(95, 33);
            this.label_passType.TabIndex = 1;
            this.label_passType.Text = "密码:";
            // 
            // btn_ok
            // 
            this.btn_ok.Enabled = false;
            this.btn_ok.Location = new System.Drawing.Point(96, 179);
            this.btn_ok.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.btn_ok.Name = "btn_ok";
            this.btn_ok.Size = new System.Drawing.Size(93, 45);
            this.btn_ok.TabIndex = 2;
            this.btn_ok.Text = "确定";
            this.btn_ok.UseVisualStyleBackColor = true;
            this.btn_ok.Click += new System.EventHandler(this.btn_ok_Click);
            // 
            // btn_cancle
            // 
            this.btn_cancle.Location = new System.Drawing.Point(224, 179);
            this.btn_cancle.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.btn_cancle.Name = "btn_cancle";
            this.btn_cancle.Size = new System.Drawing.Size(93, 45);
            this.btn_cancle.TabIndex = 3;
            this.btn_cancle.Text = "取消";
            this.btn_cancle.UseVisualStyleBackColor = true;
            this.btn_cancle.Click += new System.EventHandler(this.btn_cancle_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label1.Location = new System.Drawing.Point(31, 65);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(127, 33);
            this.label1.TabIndex = 5;
            this.label1.Text = "用户名:";
            // 
            // txt_account
            // 
            this.txt_account.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.txt_account.Location = new System.Drawing.Point(166, 54);
            this.txt_account.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.txt_account.Name = "txt_account";
            this.txt_account.Size = new System.Drawing.Size(225, 44);
            this.txt_account.TabIndex = 4;
            // 
            // LoginForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(16F, 33F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(429, 249);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txt_account);
            this.Controls.Add(this.btn_cancle);
            this.Controls.Add(this.btn_ok);
            this.Controls.Add(this.label_passType);
            this.Controls.Add(this.txt_passwd);
            this.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LoginForm";
            this.ShowDrawIcon = false;
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "请输入用户名/密码";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.InputPinCodeForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Replaces the designer's label text with m_passType.
        /// </summary>
        private void InputPinCodeForm_Load(object sender, EventArgs e)
        {
            label_passType.Text = m_passType;
        }

        private void txt_passwd_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Enter submits through the same handler as the OK button, whether or not the
                // button is enabled.
                btn_ok_Click(sender, e);
            }
        }
        #endregion
    }
}
