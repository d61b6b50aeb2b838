using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ArchiveManage
{
    /// <summary>
    /// 缩略图控件: 图片, 左上角为选中序号
    /// </summary>
    public class PicBox : UserControl
    {
        /// <summary>
        /// The title label sits over the picture. Both child controls forward MouseDown to this
        /// control, so a click anywhere on it is handled as a click on the thumbnail.
        /// </summary>
        private PictureBox pbImg;
        private Label lbTitle;
        private string _picPath = "";
        private Image _picImage;

        public bool IsCheck = false;

        public PicBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 图片路径, 设置时读入图片(读入内存, 不锁文件, 旋转后可存回原文件)
        /// </summary>
        public string picPath
        {
            get { return _picPath; }
            set
            {
                _picPath = value;
                // The bytes are read into memory first, so the file is not locked. The
                // MemoryStream is kept open because GDI+ needs the source stream for as long as
                // the image lives.
                PicImage = Image.FromStream(new MemoryStream(File.ReadAllBytes(value)));
            }
        }

        public string LbTitle
        {
            get { return lbTitle.Text; }
            set { lbTitle.Text = value; }
        }

        public Color PicBackGround
        {
            set { BackColor = value; }
        }

        /// <summary>
        /// 图片; 界面显示其副本(libgdiplus 不能旋转已绘制过的图片)
        /// </summary>
        public Image PicImage
        {
            get { return _picImage; }
            // A null value throws here, because Clone is called on it.
            set { _picImage = value; pbImg.Image = (Image)value.Clone(); }
        }

        private void InitializeComponent()
        {
            pbImg = new PictureBox();
            lbTitle = new Label();
            SuspendLayout();
            pbImg.Dock = DockStyle.Fill;
            pbImg.SizeMode = PictureBoxSizeMode.Zoom;
            pbImg.MouseDown += (s, e) => OnMouseDown(e);
            lbTitle.AutoSize = true;
            lbTitle.MouseDown += (s, e) => OnMouseDown(e);
            lbTitle.ForeColor = Color.Red;
            lbTitle.BackColor = Color.Transparent;
            Controls.Add(lbTitle);
            Controls.Add(pbImg);
            BackColor = Color.WhiteSmoke;
            Dock = DockStyle.Fill;
            Margin = new Padding(3);
            Padding = new Padding(3);
            ResumeLayout(false);
        }
    }
}
