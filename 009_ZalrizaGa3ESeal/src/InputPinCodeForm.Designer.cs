namespace Zalriza.Ga3ESeal
{
    partial class InputPinCodeForm
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 设计器支持所需的方法
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InputPinCodeForm));
            this.panel_left = new System.Windows.Forms.Panel();
            this.lbl_copyright = new System.Windows.Forms.Label();
            this.link_lbl_sys_url = new System.Windows.Forms.LinkLabel();
            this.picBox_ercode = new System.Windows.Forms.PictureBox();
            this.lbl_name = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label_passType = new System.Windows.Forms.Label();
            this.txt_passwd = new System.Windows.Forms.TextBox();
            this.btn_cancle = new System.Windows.Forms.Button();
            this.btn_ok = new System.Windows.Forms.Button();
            this.panel_left.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picBox_ercode)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel_left
            // 
            this.panel_left.Controls.Add(this.lbl_copyright);
            this.panel_left.Controls.Add(this.link_lbl_sys_url);
            this.panel_left.Controls.Add(this.picBox_ercode);
            this.panel_left.Controls.Add(this.lbl_name);
            this.panel_left.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel_left.Location = new System.Drawing.Point(4, 28);
            this.panel_left.Name = "panel_left";
            this.panel_left.Size = new System.Drawing.Size(279, 305);
            this.panel_left.TabIndex = 5;
            // 
            // lbl_copyright
            // 
            this.lbl_copyright.AutoSize = true;
            this.lbl_copyright.Location = new System.Drawing.Point(18, 244);
            this.lbl_copyright.Name = "lbl_copyright";
            this.lbl_copyright.Size = new System.Drawing.Size(250, 24);
            this.lbl_copyright.TabIndex = 3;
            this.lbl_copyright.Text = "版权所有 示例公司 2025";
            // 
            // link_lbl_sys_url
            // 
            this.link_lbl_sys_url.AutoSize = true;
            this.link_lbl_sys_url.Location = new System.Drawing.Point(18, 190);
            this.link_lbl_sys_url.Name = "link_lbl_sys_url";
            this.link_lbl_sys_url.Size = new System.Drawing.Size(226, 24);
            this.link_lbl_sys_url.TabIndex = 2;
            this.link_lbl_sys_url.TabStop = true;
            this.link_lbl_sys_url.Text = "sign.example";
            // 
            // picBox_ercode
            // 
            this.picBox_ercode.Location = new System.Drawing.Point(79, 82);
            this.picBox_ercode.Name = "picBox_ercode";
            this.picBox_ercode.Size = new System.Drawing.Size(125, 92);
            this.picBox_ercode.TabIndex = 1;
            this.picBox_ercode.TabStop = false;
            // 
            // lbl_name
            // 
            this.lbl_name.AutoSize = true;
            this.lbl_name.Location = new System.Drawing.Point(93, 30);
            this.lbl_name.Name = "lbl_name";
            this.lbl_name.Size = new System.Drawing.Size(82, 24);
            this.lbl_name.TabIndex = 0;
            this.lbl_name.Text = "示例签";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label_passType);
            this.panel1.Controls.Add(this.txt_passwd);
            this.panel1.Controls.Add(this.btn_cancle);
            this.panel1.Controls.Add(this.btn_ok);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(283, 28);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(345, 305);
            this.panel1.TabIndex = 6;
            // 
            // label_passType
            // 
            this.label_passType.AutoSize = true;
            this.label_passType.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label_passType.Location = new System.Drawing.Point(35, 54);
            this.label_passType.Name = "label_passType";
            this.label_passType.Size = new System.Drawing.Size(118, 24);
            this.label_passType.TabIndex = 1;
            this.label_passType.Text = "用户口令:";
            // 
            // txt_passwd
            // 
            this.txt_passwd.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.txt_passwd.Location = new System.Drawing.Point(39, 97);
            this.txt_passwd.Name = "txt_passwd";
            this.txt_passwd.PasswordChar = '●';
            this.txt_passwd.Size = new System.Drawing.Size(262, 44);
            this.txt_passwd.TabIndex = 0;
            this.txt_passwd.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txt_passwd_KeyDown);
            // 
            // btn_cancle
            // 
            this.btn_cancle.Location = new System.Drawing.Point(162, 178);
            this.btn_cancle.Name = "btn_cancle";
            this.btn_cancle.Size = new System.Drawing.Size(97, 49);
            this.btn_cancle.TabIndex = 3;
            this.btn_cancle.Text = "取消";
            this.btn_cancle.UseVisualStyleBackColor = true;
            this.btn_cancle.Click += new System.EventHandler(this.btn_cancle_Click);
            // 
            // btn_ok
            // 
            this.btn_ok.Enabled = false;
            this.btn_ok.Location = new System.Drawing.Point(66, 178);
            this.btn_ok.Name = "btn_ok";
            this.btn_ok.Size = new System.Drawing.Size(90, 49);
            this.btn_ok.TabIndex = 2;
            this.btn_ok.Text = "确定";
            this.btn_ok.UseVisualStyleBackColor = true;
            this.btn_ok.Click += new System.EventHandler(this.btn_ok_Click);
            // 
            // InputPinCodeForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 24F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(632, 337);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel_left);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InputPinCodeForm";
            this.ShowDrawIcon = false;
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "请输入PIN码";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.InputPinCodeForm_Load);
            this.panel_left.ResumeLayout(false);
            this.panel_left.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picBox_ercode)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Panel panel_left;
        private System.Windows.Forms.Label lbl_copyright;
        private System.Windows.Forms.LinkLabel link_lbl_sys_url;
        private System.Windows.Forms.PictureBox picBox_ercode;
        private System.Windows.Forms.Label lbl_name;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label_passType;
        private System.Windows.Forms.TextBox txt_passwd;
        private System.Windows.Forms.Button btn_cancle;
        private System.Windows.Forms.Button btn_ok;
    }
}
