using System.Windows.Forms;

namespace JhSeal_V1
{
    /// <summary>
    /// This form adds no members of its own to Form.
    /// </summary>
    public class DisForm : Form
    {
    }
}
