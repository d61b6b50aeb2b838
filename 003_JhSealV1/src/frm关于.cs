using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace JhSeal_V1
{
    public class frm关于 : Form
    {
        private IContainer components;

        private Label label1;

        private Button button1;

        public frm关于()
        {
            InitializeComponent();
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

        /// <summary>
        /// The version in the label is read from the assembly at run time, so the About text always
        /// matches the built assembly.
        /// </summary>
        private void InitializeComponent()
        {
            label1 = new System.Windows.Forms.Label();
            button1 = new System.Windows.Forms.Button();
            SuspendLayout();
            label1.Location = new System.Drawing.Point(20, 20);
            label1.Size = new System.Drawing.Size(260, 50);
            label1.Text = "网页电子印章控件 JhSeal_V2\n版本 " + typeof(frm关于).Assembly.GetName().Version;
            button1.Location = new System.Drawing.Point(110, 80);
            button1.Size = new System.Drawing.Size(80, 28);
            button1.Text = "确定";
            button1.Click += button1_Click;
            base.AcceptButton = button1;
            base.AutoScaleDimensions = new System.Drawing.SizeF(8f, 15f);
            base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            base.ClientSize = new System.Drawing.Size(300, 120);
            base.Controls.Add(label1);
            base.Controls.Add(button1);
            base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "frm关于";
            base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "关于";
            ResumeLayout(false);
        }
    }
}
