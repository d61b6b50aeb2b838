namespace Zalriza.SESeal
{
    partial class frmDetection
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

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmDetection));
            this.panel_left = new System.Windows.Forms.Panel();
            this.picBox_ercode = new System.Windows.Forms.PictureBox();
            this.lb_copyright = new System.Windows.Forms.Label();
            this.lb_url = new System.Windows.Forms.LinkLabel();
            this.lb_product_name = new System.Windows.Forms.Label();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage_net = new System.Windows.Forms.TabPage();
            this.btn_local_sign_log = new System.Windows.Forms.Button();
            this.btn_sync_sign_log = new System.Windows.Forms.Button();
            this.btn_sign_server_time = new System.Windows.Forms.Button();
            this.btn_test_web_time = new System.Windows.Forms.Button();
            this.tabPage_env = new System.Windows.Forms.TabPage();
            this.lsvLocal = new System.Windows.Forms.ListView();
            this.panel_tools = new System.Windows.Forms.Panel();
            this.btn_unregister = new System.Windows.Forms.Button();
            this.btn_register = new System.Windows.Forms.Button();
            this.btn_check = new System.Windows.Forms.Button();
            this.tabPage_ukey = new System.Windows.Forms.TabPage();
            this.lv_cert = new System.Windows.Forms.ListView();
            this.columnHeader1 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeader2 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeader3 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeader4 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeader5 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeader6 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.panel_top = new System.Windows.Forms.Panel();
            this.txt_desc = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txt_dll_path = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.lv_ukey_driver = new System.Windows.Forms.ListView();
            this.colHead_driver_name = new System.Windows.Forms.ColumnHeader();
            this.colHeader_driver_vid = new System.Windows.Forms.ColumnHeader();
            this.colHead_pid = new System.Windows.Forms.ColumnHeader();
            this.panel_net_tools = new System.Windows.Forms.Panel();
            this.txt_white_list = new System.Windows.Forms.TextBox();
            this.panel_left.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picBox_ercode)).BeginInit();
            this.tabControl1.SuspendLayout();
            this.tabPage_net.SuspendLayout();
            this.tabPage_env.SuspendLayout();
            this.panel_tools.SuspendLayout();
            this.tabPage_ukey.SuspendLayout();
            this.panel_top.SuspendLayout();
            this.panel_net_tools.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel_left
            // 
            this.panel_left.Controls.Add(this.picBox_ercode);
            this.panel_left.Controls.Add(this.lb_copyright);
            this.panel_left.Controls.Add(this.lb_url);
            this.panel_left.Controls.Add(this.lb_product_name);
            this.panel_left.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel_left.Location = new System.Drawing.Point(4, 28);
            this.panel_left.Name = "panel_left";
            this.panel_left.Size = new System.Drawing.Size(200, 461);
            this.panel_left.TabIndex = 4;
            // 
            // picBox_ercode
            // 
            this.picBox_ercode.Location = new System.Drawing.Point(21, 133);
            this.picBox_ercode.Name = "picBox_ercode";
            this.picBox_ercode.Size = new System.Drawing.Size(159, 139);
            this.picBox_ercode.TabIndex = 3;
            this.picBox_ercode.TabStop = false;
            // 
            // lb_copyright
            // 
            this.lb_copyright.AutoSize = true;
            this.lb_copyright.Location = new System.Drawing.Point(36, 349);
            this.lb_copyright.Name = "lb_copyright";
            this.lb_copyright.Size = new System.Drawing.Size(125, 12);
            this.lb_copyright.TabIndex = 2;
            this.lb_copyright.Text = "版权所有 示例公司 2025";
            // 
            // lb_url
            // 
            this.lb_url.AutoSize = true;
            this.lb_url.Location = new System.Drawing.Point(19, 300);
            this.lb_url.Name = "lb_url";
            this.lb_url.Size = new System.Drawing.Size(161, 12);
            this.lb_url.TabIndex = 1;
            this.lb_url.TabStop = true;
            this.lb_url.Text = "https://sign.example";
            // 
            // lb_product_name
            // 
            this.lb_product_name.AutoSize = true;
            this.lb_product_name.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lb_product_name.Location = new System.Drawing.Point(42, 44);
            this.lb_product_name.Name = "lb_product_name";
            this.lb_product_name.Size = new System.Drawing.Size(111, 33);
            this.lb_product_name.TabIndex = 0;
            this.lb_product_name.Text = "优联签";
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage_net);
            this.tabControl1.Controls.Add(this.tabPage_env);
            this.tabControl1.Controls.Add(this.tabPage_ukey);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(204, 28);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(946, 461);
            this.tabControl1.TabIndex = 5;
            // 
            // tabPage_net
            // 
            this.tabPage_net.Controls.Add(this.txt_white_list);
            this.tabPage_net.Controls.Add(this.panel_net_tools);
            this.tabPage_net.Location = new System.Drawing.Point(8, 27);
            this.tabPage_net.Name = "tabPage_net";
            this.tabPage_net.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage_net.Size = new System.Drawing.Size(930, 426);
            this.tabPage_net.TabIndex = 2;
            this.tabPage_net.Text = "网络检测";
            this.tabPage_net.UseVisualStyleBackColor = true;
            // 
            // btn_local_sign_log
            // 
            this.btn_local_sign_log.Location = new System.Drawing.Point(299, 14);
            this.btn_local_sign_log.Margin = new System.Windows.Forms.Padding(2);
            this.btn_local_sign_log.Name = "btn_local_sign_log";
            this.btn_local_sign_log.Size = new System.Drawing.Size(109, 29);
            this.btn_local_sign_log.TabIndex = 6;
            this.btn_local_sign_log.Text = "本地签章日志查询";
            this.btn_local_sign_log.UseVisualStyleBackColor = true;
            this.btn_local_sign_log.Click += new System.EventHandler(this.btn_local_sign_log_Click);
            // 
            // btn_sync_sign_log
            // 
            this.btn_sync_sign_log.Location = new System.Drawing.Point(447, 14);
            this.btn_sync_sign_log.Margin = new System.Windows.Forms.Padding(2);
            this.btn_sync_sign_log.Name = "btn_sync_sign_log";
            this.btn_sync_sign_log.Size = new System.Drawing.Size(109, 29);
            this.btn_sync_sign_log.TabIndex = 5;
            this.btn_sync_sign_log.Text = "签章日志同步";
            this.btn_sync_sign_log.UseVisualStyleBackColor = true;
            this.btn_sync_sign_log.Click += new System.EventHandler(this.btn_sync_sign_log_Click);
            // 
            // btn_sign_server_time
            // 
            this.btn_sign_server_time.Location = new System.Drawing.Point(156, 16);
            this.btn_sign_server_time.Margin = new System.Windows.Forms.Padding(2);
            this.btn_sign_server_time.Name = "btn_sign_server_time";
            this.btn_sign_server_time.Size = new System.Drawing.Size(109, 31);
            this.btn_sign_server_time.TabIndex = 3;
            this.btn_sign_server_time.Text = "测试签章服务时间";
            this.btn_sign_server_time.UseVisualStyleBackColor = true;
            this.btn_sign_server_time.Click += new System.EventHandler(this.btn_sign_server_time_Click);
            // 
            // btn_test_web_time
            // 
            this.btn_test_web_time.Location = new System.Drawing.Point(13, 16);
            this.btn_test_web_time.Margin = new System.Windows.Forms.Padding(2);
            this.btn_test_web_time.Name = "btn_test_web_time";
            this.btn_test_web_time.Size = new System.Drawing.Size(109, 31);
            this.btn_test_web_time.TabIndex = 1;
            this.btn_test_web_time.Text = "测试互联网时间";
            this.btn_test_web_time.UseVisualStyleBackColor = true;
            this.btn_test_web_time.Click += new System.EventHandler(this.btn_test_web_time_Click);
            // 
            // tabPage_env
            // 
            this.tabPage_env.Controls.Add(this.lsvLocal);
            this.tabPage_env.Controls.Add(this.panel_tools);
            this.tabPage_env.Location = new System.Drawing.Point(8, 27);
            this.tabPage_env.Name = "tabPage_env";
            this.tabPage_env.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage_env.Size = new System.Drawing.Size(930, 426);
            this.tabPage_env.TabIndex = 0;
            this.tabPage_env.Text = "环境检测";
            this.tabPage_env.UseVisualStyleBackColor = true;
            // 
            // lsvLocal
            // 
            this.lsvLocal.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lsvLocal.HideSelection = false;
            this.lsvLocal.Location = new System.Drawing.Point(3, 56);
            this.lsvLocal.Name = "lsvLocal";
            this.lsvLocal.Size = new System.Drawing.Size(924, 367);
            this.lsvLocal.TabIndex = 3;
            this.lsvLocal.UseCompatibleStateImageBehavior = false;
            this.lsvLocal.View = System.Windows.Forms.View.Details;
            // 
            // panel_tools
            // 
            this.panel_tools.Controls.Add(this.btn_unregister);
            this.panel_tools.Controls.Add(this.btn_register);
            this.panel_tools.Controls.Add(this.btn_check);
            this.panel_tools.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel_tools.Location = new System.Drawing.Point(3, 3);
            this.panel_tools.Name = "panel_tools";
            this.panel_tools.Size = new System.Drawing.Size(924, 53);
            this.panel_tools.TabIndex = 1;
            // 
            // btn_unregister
            // 
            this.btn_unregister.Location = new System.Drawing.Point(214, 11);
            this.btn_unregister.Name = "btn_unregister";
            this.btn_unregister.Size = new System.Drawing.Size(79, 32);
            this.btn_unregister.TabIndex = 2;
            this.btn_unregister.Text = "卸载";
            this.btn_unregister.UseVisualStyleBackColor = true;
            // 
            // btn_register
            // 
            this.btn_register.Location = new System.Drawing.Point(111, 11);
            this.btn_register.Name = "btn_register";
            this.btn_register.Size = new System.Drawing.Size(79, 32);
            this.btn_register.TabIndex = 1;
            this.btn_register.Text = "注册";
            this.btn_register.UseVisualStyleBackColor = true;
            // 
            // btn_check
            // 
            this.btn_check.Location = new System.Drawing.Point(15, 11);
            this.btn_check.Name = "btn_check";
            this.btn_check.Size = new System.Drawing.Size(79, 32);
            this.btn_check.TabIndex = 0;
            this.btn_check.Text = "检测";
            this.btn_check.UseVisualStyleBackColor = true;
            // 
            // tabPage_ukey
            // 
            this.tabPage_ukey.Controls.Add(this.lv_cert);
            this.tabPage_ukey.Controls.Add(this.panel_top);
            this.tabPage_ukey.Controls.Add(this.lv_ukey_driver);
            this.tabPage_ukey.Location = new System.Drawing.Point(8, 27);
            this.tabPage_ukey.Name = "tabPage_ukey";
            this.tabPage_ukey.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage_ukey.Size = new System.Drawing.Size(930, 426);
            this.tabPage_ukey.TabIndex = 1;
            this.tabPage_ukey.Text = "国密Ukey检测";
            this.tabPage_ukey.UseVisualStyleBackColor = true;
            // 
            // lv_cert
            // 
            this.lv_cert.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4,
            this.columnHeader5,
            this.columnHeader6});
            this.lv_cert.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lv_cert.FullRowSelect = true;
            this.lv_cert.HideSelection = false;
            this.lv_cert.Location = new System.Drawing.Point(360, 145);
            this.lv_cert.Margin = new System.Windows.Forms.Padding(6);
            this.lv_cert.MultiSelect = false;
            this.lv_cert.Name = "lv_cert";
            this.lv_cert.Size = new System.Drawing.Size(567, 278);
            this.lv_cert.TabIndex = 6;
            this.lv_cert.UseCompatibleStateImageBehavior = false;
            this.lv_cert.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "颁发给";
            this.columnHeader1.Width = 250;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "颁发者";
            this.columnHeader2.Width = 150;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "算法";
            this.columnHeader3.Width = 100;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "开始日期";
            this.columnHeader4.Width = 80;
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "截止日期";
            this.columnHeader5.Width = 80;
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "到期天数";
            // 
            // panel_top
            // 
            this.panel_top.Controls.Add(this.txt_desc);
            this.panel_top.Controls.Add(this.label2);
            this.panel_top.Controls.Add(this.txt_dll_path);
            this.panel_top.Controls.Add(this.label1);
            this.panel_top.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel_top.Location = new System.Drawing.Point(360, 3);
            this.panel_top.Name = "panel_top";
            this.panel_top.Size = new System.Drawing.Size(567, 142);
            this.panel_top.TabIndex = 5;
            // 
            // txt_desc
            // 
            this.txt_desc.Location = new System.Drawing.Point(173, 73);
            this.txt_desc.Name = "txt_desc";
            this.txt_desc.ReadOnly = true;
            this.txt_desc.Size = new System.Drawing.Size(305, 21);
            this.txt_desc.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(40, 76);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(59, 12);
            this.label2.TabIndex = 2;
            this.label2.Text = "驱动介绍:";
            // 
            // txt_dll_path
            // 
            this.txt_dll_path.Location = new System.Drawing.Point(173, 21);
            this.txt_dll_path.Name = "txt_dll_path";
            this.txt_dll_path.ReadOnly = true;
            this.txt_dll_path.Size = new System.Drawing.Size(305, 21);
            this.txt_dll_path.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(40, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(59, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "驱动路径:";
            // 
            // lv_ukey_driver
            // 
            this.lv_ukey_driver.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colHead_driver_name,
            this.colHeader_driver_vid,
            this.colHead_pid});
            this.lv_ukey_driver.Dock = System.Windows.Forms.DockStyle.Left;
            this.lv_ukey_driver.HideSelection = false;
            this.lv_ukey_driver.Location = new System.Drawing.Point(3, 3);
            this.lv_ukey_driver.Name = "lv_ukey_driver";
            this.lv_ukey_driver.Size = new System.Drawing.Size(357, 420);
            this.lv_ukey_driver.TabIndex = 4;
            this.lv_ukey_driver.UseCompatibleStateImageBehavior = false;
            this.lv_ukey_driver.View = System.Windows.Forms.View.Details;
            // 
            // colHead_driver_name
            // 
            this.colHead_driver_name.Text = "驱动名称";
            this.colHead_driver_name.Width = 150;
            // 
            // colHeader_driver_vid
            // 
            this.colHeader_driver_vid.Text = "vid";
            this.colHeader_driver_vid.Width = 80;
            // 
            // colHead_pid
            // 
            this.colHead_pid.Text = "pid";
            this.colHead_pid.Width = 80;
            // 
            // panel_net_tools
            // 
            this.panel_net_tools.Controls.Add(this.btn_test_web_time);
            this.panel_net_tools.Controls.Add(this.btn_sync_sign_log);
            this.panel_net_tools.Controls.Add(this.btn_local_sign_log);
            this.panel_net_tools.Controls.Add(this.btn_sign_server_time);
            this.panel_net_tools.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel_net_tools.Location = new System.Drawing.Point(3, 3);
            this.panel_net_tools.Name = "panel_net_tools";
            this.panel_net_tools.Size = new System.Drawing.Size(924, 75);
            this.panel_net_tools.TabIndex = 7;
            // 
            // txt_white_list
            // 
            this.txt_white_list.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txt_white_list.Font = new System.Drawing.Font("宋体", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.txt_white_list.Location = new System.Drawing.Point(3, 78);
            this.txt_white_list.Multiline = true;
            this.txt_white_list.Name = "txt_white_list";
            this.txt_white_list.ReadOnly = true;
            this.txt_white_list.Size = new System.Drawing.Size(924, 345);
            this.txt_white_list.TabIndex = 8;
            this.txt_white_list.Text = resources.GetString("txt_white_list.Text");
            // 
            // frmDetection
            // 
            this.ClientSize = new System.Drawing.Size(1154, 493);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.panel_left);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmDetection";
            this.ShowDrawIcon = false;
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "环境检测";
            this.Load += new System.EventHandler(this.frmDetection_Load);
            this.panel_left.ResumeLayout(false);
            this.panel_left.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picBox_ercode)).EndInit();
            this.tabControl1.ResumeLayout(false);
            this.tabPage_net.ResumeLayout(false);
            this.tabPage_net.PerformLayout();
            this.tabPage_env.ResumeLayout(false);
            this.panel_tools.ResumeLayout(false);
            this.tabPage_ukey.ResumeLayout(false);
            this.panel_top.ResumeLayout(false);
            this.panel_top.PerformLayout();
            this.panel_net_tools.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel panel_left;
        private System.Windows.Forms.PictureBox picBox_ercode;
        private System.Windows.Forms.Label lb_copyright;
        private System.Windows.Forms.LinkLabel lb_url;
        private System.Windows.Forms.Label lb_product_name;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage_env;
        private System.Windows.Forms.ListView lsvLocal;
        private System.Windows.Forms.Panel panel_tools;
        private System.Windows.Forms.Button btn_unregister;
        private System.Windows.Forms.Button btn_register;
        private System.Windows.Forms.Button btn_check;
        private System.Windows.Forms.TabPage tabPage_ukey;
        private System.Windows.Forms.ListView lv_cert;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.ColumnHeader columnHeader5;
        private System.Windows.Forms.ColumnHeader columnHeader6;
        private System.Windows.Forms.Panel panel_top;
        private System.Windows.Forms.TextBox txt_desc;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txt_dll_path;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ListView lv_ukey_driver;
        private System.Windows.Forms.ColumnHeader colHead_driver_name;
        private System.Windows.Forms.ColumnHeader colHeader_driver_vid;
        private System.Windows.Forms.ColumnHeader colHead_pid;
        private System.Windows.Forms.TabPage tabPage_net;
        private System.Windows.Forms.Button btn_test_web_time;
        private System.Windows.Forms.Button btn_sign_server_time;
        private System.Windows.Forms.Button btn_local_sign_log;
        private System.Windows.Forms.Button btn_sync_sign_log;
        private System.Windows.Forms.TextBox txt_white_list;
        private System.Windows.Forms.Panel panel_net_tools;
    }
}
