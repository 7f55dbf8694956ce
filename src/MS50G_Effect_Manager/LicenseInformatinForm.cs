/*
 * Shows the license text read-only, with the caret placed at its start.
 */
using System.Windows.Forms;

namespace MS50G_Effect_Manager
{
    public partial class LicenseInformatinForm : Form
    {
        public LicenseInformatinForm()
        {
            InitializeComponent();
            textBox1.SelectionStart = 0;
        }
    }
}
