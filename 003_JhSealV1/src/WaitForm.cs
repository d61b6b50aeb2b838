using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace JhSeal_V1
{
    public class WaitForm : Form
    {
        private IContainer components;

        private Timer timer1;

        public WaitForm()
        {
            InitializeComponent();
        }

        private void WaitForm_Load(object sender, EventArgs e)
        {
            Left = 0;
            Top = 0;
            timer1.Start();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            timer1.Stop();
            base.DialogResult = DialogResult.OK;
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
            components = new System.ComponentModel.Container();
            timer1 = new System.Windows.Forms.Timer(components);
            SuspendLayout();
            timer1.Interval = 250;
            timer1.Tick += timer1_Tick;
            base.AutoScaleDimensions = new System.Drawing.SizeF(8f, 15f);
            base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            base.ClientSize = new System.Drawing.Size(39, 25);
            base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            base.Name = "WaitForm";
            base.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            Text = "WaitForm";
            base.Load += WaitForm_Load;
            ResumeLayout(false);
        }
    }
}
