// Stand-in for the CSkin skin library's CCWin.CCSkinMain: a plain Form, no skin drawn.
using System.Windows.Forms;

namespace CCWin
{
    public class CCSkinMain : Form
    {
        // 是否在标题栏绘制图标
        public bool ShowDrawIcon
        {
            get { return ShowIcon; }
            set { ShowIcon = value; }
        }
    }
}
