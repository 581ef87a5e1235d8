/*
 * A fixed dialog that shows a settable message; Continue closes it with DialogResult.OK, and
 * Escape triggers Cancel.
 */
using System.Windows.Forms;

namespace Golems.WinForms
{
    internal sealed partial class GameResultSuccessForm : Form
    {
        public string Message
        {
            get => _messageLabel.Text;
            set => _messageLabel.Text = value;
        }

        public GameResultSuccessForm()
        {
            InitializeComponent();
        }
    }
}
