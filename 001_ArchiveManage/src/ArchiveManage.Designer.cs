using System;
using System.Windows.Forms;
using System.Drawing;
namespace ArchiveManage
{
    partial class ArchiveManage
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

        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.tbL = new System.Windows.Forms.TableLayoutPanel();
            this.plZoom = new System.Windows.Forms.Panel();
            this.pbSlt = new System.Windows.Forms.PictureBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.tbL.SuspendLayout();
            this.plZoom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbSlt)).BeginInit();
            this.SuspendLayout();
            // 
            // imageList1
            // 
            this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
            this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            //
            //tbl
            //
            this.tbL.ColumnCount = 6;
            this.tbL.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this.tbL.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this.tbL.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this.tbL.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this.tbL.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this.tbL.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            this.tbL.RowCount = 4;
            this.tbL.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tbL.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tbL.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tbL.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.tbL.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbL.Location = new System.Drawing.Point(0, 0);
            this.tbL.Margin = new System.Windows.Forms.Padding(0);
            this.tbL.Name = "tbL";
            this.tbL.Size = new System.Drawing.Size(573, 284);
            this.tbL.TabIndex = 1;

            this.tbL.Controls.Add(this.plZoom, 3, 1);
            //
            //plZoom
            //
            plZoom.Location = new Point(285, 71);
            plZoom.Size = new System.Drawing.Size(95, 71);
            plZoom.Margin = new Padding(0);
            plZoom.Controls.Add(this.pbSlt);
            plZoom.Name = "plZoom";
            plZoom.TabIndex = 1;
            //
            //pbSlt
            //
            pbSlt.Location = new Point(0,0);
            pbSlt.Size = new System.Drawing.Size(95, 71);
            pbSlt.SizeMode = PictureBoxSizeMode.Zoom;
            pbSlt.Margin = new Padding(0);
            pbSlt.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
            pbSlt.Name = "pbSlt";
            pbSlt.TabIndex = 0;
            pbSlt.TabStop = false;
            pbSlt.DoubleClick += new System.EventHandler(this.pbSlt_DoubleClick);
            pbSlt.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pbSlt_MouseDown);
            pbSlt.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pbSlt_MouseMove);
            pbSlt.MouseUp += new System.Windows.Forms.MouseEventHandler(this.pbSlt_MouseUp);
            // 
            // timer1
            // 
            this.timer1.Interval = 50;

            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // ArchiveManage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlDark;
            this.Controls.Add(this.tbL);
            this.Name = "ArchiveManage";
            this.Size = new System.Drawing.Size(573, 284);
            this.Load += new System.EventHandler(this.ArchiveManage_Load);
            this.tbL.ResumeLayout(false);
            this.plZoom.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pbSlt)).EndInit();
            this.ResumeLayout(false);
        }


        #endregion

        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.TableLayoutPanel tbL;
        private PictureBox pbSlt;
        private System.Windows.Forms.Timer timer1;
        private Panel plZoom;
    }
}
