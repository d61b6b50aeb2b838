/*
 * A WinForms dialog that reads signing-log records through ZySignDBCache and shows them in grids
 * on a tab control. The caller may set sqlitDBFile before showing the form. The Load handler
 * checks or sets that database, binds the file log table to a grid with fixed columns and the HTML
 * log table to a grid that builds its own columns, then detaches the HTML tab. A CellFormatting
 * handler turns the raw upload flag into a readable label.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace Zalriza.SESeal
{
    public class SESealSignLogForm : CCWin.CCSkinMain
    {
        private DataGridView dataGridView_file;
        private Button btn_close;
        private Panel panel_bottom;
        private TabControl tab_signlog;
        private TabPage tabPage_file;
        private TabPage tabPage_html;
        private System.Windows.Forms.DataGridView dataGridView_html;

        /// <summary>
        /// Read only in the Load handler, so it must be assigned before the form is shown. Left
        /// empty, the parameterless database check is used instead of a path.
        /// </summary>
        public string sqlitDBFile = "";
        private System.Windows.Forms.DataGridViewTextBoxColumn SignId;
        private System.Windows.Forms.DataGridViewTextBoxColumn FileName;
        private System.Windows.Forms.DataGridViewTextBoxColumn FilePath;
        private System.Windows.Forms.DataGridViewTextBoxColumn SealCode;
        private System.Windows.Forms.DataGridViewTextBoxColumn CertSn;
        private System.Windows.Forms.DataGridViewTextBoxColumn SignLocalTime;
        private System.Windows.Forms.DataGridViewTextBoxColumn IsActive;

        private System.ComponentModel.IContainer components = null;

        public SESealSignLogForm()
        {
            InitializeComponent();

        }

        private void SESealLogForm_Load(object sender, EventArgs e)
        {
            // With auto generation off, only the seven designer columns appear, each reading its
            // value by DataPropertyName; for example, IsActive reads the table's isActive column.
            dataGridView_file.AutoGenerateColumns = false;
            bool isExists = false;
            if (string.IsNullOrEmpty(this.sqlitDBFile))
                isExists = ZySignDBCache.IsExistsSqliteDB();
            else
            {
                isExists = ZySignDBCache.IsExistsSqliteDB(this.sqlitDBFile);
                // When the given file is not found, SetSqliteDB is tried, and its result alone
                // decides whether the grids are filled.
                if (!isExists)
                    isExists = ZySignDBCache.SetSqliteDB(this.sqlitDBFile);
            }
            if (isExists)
            {
                //根据数据的【签署日志表】htmlsignlog 加载 dataGridView_html

                DataSet htmlSignLogDs = ZySignDBCache.GetHtmlSignLog();
                if (htmlSignLogDs != null && htmlSignLogDs.Tables.Count > 0)
                {
                    dataGridView_html.DataSource = htmlSignLogDs.Tables[0];
                }


                //根据数据的【签署日志表】filesignlog 加载 dataGridView_file

                DataSet fileSignLogDs = ZySignDBCache.GetFileSignLog();
                if (fileSignLogDs != null && fileSignLogDs.Tables.Count > 0)
                {

                    dataGridView_file.DataSource = fileSignLogDs.Tables[0];
                }
            }

            // Runs whether or not a database was found. Setting Parent to null takes the page out
            // of the tab control, so the already bound HTML grid cannot be reached from the
            // dialog.
            tab_signlog.Controls["tabPage_html"].Parent = null;
        }

        private void btn_add_Click(object sender, EventArgs e)
        {
        }

        private void btn_close_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void dataGridView_file_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {

            if (IsActive.Index == e.ColumnIndex)
            {
                if (e.Value == null)
                {
                    return;
                }

                // Compared as text, so an int 2 and a string "2" both show as uploaded, while 0, 1
                // or any other value shows as not uploaded. Null stays blank because of the early
                // return, and only the displayed value changes, not the bound table.
                if (e.Value.ToString() == "2")
                {
                    e.Value = "已上传";
                }
                else
                {
                    e.Value = "未上传";
                }

            }
        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.dataGridView_file = new System.Windows.Forms.DataGridView();
            this.btn_close = new System.Windows.Forms.Button();
            this.panel_bottom = new System.Windows.Forms.Panel();
            this.tab_signlog = new System.Windows.Forms.TabControl();
            this.tabPage_file = new System.Windows.Forms.TabPage();
            this.tabPage_html = new System.Windows.Forms.TabPage();
            this.dataGridView_html = new System.Windows.Forms.DataGridView();
            this.SignId = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.FileName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.FilePath = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.SealCode = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.CertSn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.SignLocalTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.IsActive = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView_file)).BeginInit();
            this.panel_bottom.SuspendLayout();
            this.tab_signlog.SuspendLayout();
            this.tabPage_file.SuspendLayout();
            this.tabPage_html.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView_html)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView_file
            // 
            this.dataGridView_file.AllowUserToAddRows = false;
            this.dataGridView_file.AllowUserToDeleteRows = false;
            this.dataGridView_file.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView_file.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.SignId,
            this.FileName,
            this.FilePath,
            this.SealCode,
            this.CertSn,
            this.SignLocalTime,
            this.IsActive});
            this.dataGridView_file.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView_file.Location = new System.Drawing.Point(3, 3);
            this.dataGridView_file.Name = "dataGridView_file";
            this.dataGridView_file.RowTemplate.Height = 23;
            this.dataGridView_file.Size = new System.Drawing.Size(770, 251);
            this.dataGridView_file.TabIndex = 0;
            this.dataGridView_file.CellFormatting += new System.Windows.Forms.DataGridViewCellFormattingEventHandler(this.dataGridView_file_CellFormatting);
            // 
            // btn_close
            // 
            this.btn_close.Location = new System.Drawing.Point(337, 6);
            this.btn_close.Name = "btn_close";
            this.btn_close.Size = new System.Drawing.Size(76, 37);
            this.btn_close.TabIndex = 1;
            this.btn_close.Text = "关闭";
            this.btn_close.UseVisualStyleBackColor = true;
            this.btn_close.Click += new System.EventHandler(this.btn_close_Click);
            // 
            // panel_bottom
            // 
            this.panel_bottom.Controls.Add(this.btn_close);
            this.panel_bottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel_bottom.Location = new System.Drawing.Point(4, 311);
            this.panel_bottom.Name = "panel_bottom";
            this.panel_bottom.Size = new System.Drawing.Size(784, 39);
            this.panel_bottom.TabIndex = 2;
            // 
            // tab_signlog
            // 
            this.tab_signlog.Controls.Add(this.tabPage_file);
            this.tab_signlog.Controls.Add(this.tabPage_html);
            this.tab_signlog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tab_signlog.Location = new System.Drawing.Point(4, 28);
            this.tab_signlog.Name = "tab_signlog";
            this.tab_signlog.SelectedIndex = 0;
            this.tab_signlog.Size = new System.Drawing.Size(784, 283);
            this.tab_signlog.TabIndex = 3;
            // 
            // tabPage_file
            // 
            this.tabPage_file.Controls.Add(this.dataGridView_file);
            this.tabPage_file.Location = new System.Drawing.Point(4, 22);
            this.tabPage_file.Name = "tabPage_file";
            this.tabPage_file.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage_file.Size = new System.Drawing.Size(776, 257);
            this.tabPage_file.TabIndex = 0;
            this.tabPage_file.Text = "文件签章日志";
            this.tabPage_file.UseVisualStyleBackColor = true;
            // 
            // tabPage_html
            // 
            this.tabPage_html.Controls.Add(this.dataGridView_html);
            this.tabPage_html.Location = new System.Drawing.Point(4, 22);
            this.tabPage_html.Name = "tabPage_html";
            this.tabPage_html.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage_html.Size = new System.Drawing.Size(776, 257);
            this.tabPage_html.TabIndex = 1;
            this.tabPage_html.Text = "HTML签章日志";
            this.tabPage_html.UseVisualStyleBackColor = true;
            // 
            // dataGridView_html
            // 
            this.dataGridView_html.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView_html.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView_html.Location = new System.Drawing.Point(3, 3);
            this.dataGridView_html.Name = "dataGridView_html";
            this.dataGridView_html.RowTemplate.Height = 23;
            this.dataGridView_html.Size = new System.Drawing.Size(770, 251);
            this.dataGridView_html.TabIndex = 1;
            // 
            // SignId
            // 
            this.SignId.DataPropertyName = "signId";
            this.SignId.HeaderText = "签章ID";
            this.SignId.Name = "SignId";
            // 
            // FileName
            // 
            this.FileName.DataPropertyName = "fileName";
            this.FileName.HeaderText = "文件";
            this.FileName.Name = "FileName";
            // 
            // FilePath
            // 
            this.FilePath.DataPropertyName = "filePath";
            this.FilePath.HeaderText = "文件路径";
            this.FilePath.Name = "FilePath";
            // 
            // SealCode
            // 
            this.SealCode.DataPropertyName = "sealCode";
            this.SealCode.HeaderText = "印章编码";
            this.SealCode.Name = "SealCode";
            // 
            // CertSn
            // 
            this.CertSn.DataPropertyName = "certSn";
            this.CertSn.HeaderText = "证书序列号";
            this.CertSn.Name = "CertSn";
            // 
            // SignLocalTime
            // 
            this.SignLocalTime.DataPropertyName = "signLocalTime";
            this.SignLocalTime.HeaderText = "签署时间";
            this.SignLocalTime.Name = "SignLocalTime";
            // 
            // IsActive
            // 
            this.IsActive.DataPropertyName = "isActive";
            this.IsActive.HeaderText = "是否上传";
            this.IsActive.Name = "IsActive";
            // 
            // SESealSignLogForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(792, 354);
            this.Controls.Add(this.tab_signlog);
            this.Controls.Add(this.panel_bottom);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SESealSignLogForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "签章日志查询";
            this.Load += new System.EventHandler(this.SESealLogForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView_file)).EndInit();
            this.panel_bottom.ResumeLayout(false);
            this.tab_signlog.ResumeLayout(false);
            this.tabPage_file.ResumeLayout(false);
            this.tabPage_html.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView_html)).EndInit();
            this.ResumeLayout(false);

        }



        #endregion
    }

}
