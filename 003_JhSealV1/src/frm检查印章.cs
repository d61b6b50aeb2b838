using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace JhSeal_V1
{
    public class frm检查印章 : Form
    {
        /// <summary>
        /// Set this before the form is shown. It is copied into the label only in the Load handler,
        /// so later changes are not displayed.
        /// </summary>
        public string m_strTipTxt = "";

        private IContainer components;

        private Label label1;

        private Button button1;

        public frm检查印章()
        {
            InitializeComponent();
        }

        private void frm检查印章_Load(object sender, EventArgs e)
        {
            label1.Text = m_strTipTxt;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Close();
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
            label1 = new System.Windows.Forms.Label();
            button1 = new System.Windows.Forms.Button();
            SuspendLayout();
            label1.Location = new System.Drawing.Point(20, 20);
            label1.Size = new System.Drawing.Size(360, 150);
            button1.Location = new System.Drawing.Point(160, 180);
            button1.Size = new System.Drawing.Size(80, 28);
            button1.Text = "确定";
            button1.Click += button1_Click;
            base.AcceptButton = button1;
            base.AutoScaleDimensions = new System.Drawing.SizeF(8f, 15f);
            base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            base.ClientSize = new System.Drawing.Size(400, 220);
            base.Controls.Add(label1);
            base.Controls.Add(button1);
            base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "frm检查印章";
            base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "检查印章";
            base.Load += frm检查印章_Load;
            ResumeLayout(false);
        }
    }
}
