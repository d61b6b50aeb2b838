using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace JhManager
{
    partial class JhManCtrl: UserControl
    {
        public delegate void SealHandler(string czm, string yznr,
            string dispos_top, string dispos_left, string sealCtrlId);//盖章回调
        public event SealHandler OnSeal;
        public delegate bool VerifyHandler(string yznr, string asn, string sealCtrlId,
            string dispos_top, string dispos_left, bool dlgFlag);//验章回调
        public event VerifyHandler OnVerify;
        public delegate void DelSealHandler(string sealCtrlId);//删除印章回调
        public event DelSealHandler OnDelSeal;
        public delegate void RePosHandler(string sealCtrlId, string dispos_top,
            string dispos_left);//印章重定位回调
        public event RePosHandler OnRePos;
        public delegate int GetCkzb_LeftHandler();//获取参考坐标left
        public event GetCkzb_LeftHandler OnGetCkzb_Left;
        public delegate int GetCkzb_TopHandler();//获取参考坐标top
        public event GetCkzb_TopHandler OnGetCkzb_Top;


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
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(21, 56);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(95, 15);
            this.label1.TabIndex = 0;
            this.label1.Text = "managerctrl";
            // 
            // JhManCtrl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label1);
            this.Name = "JhManCtrl";
            this.Load += new System.EventHandler(this.JhManCtrl_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
    }
}
