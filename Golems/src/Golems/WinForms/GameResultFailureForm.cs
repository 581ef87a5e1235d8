/*
 * A fixed dialog whose Message property sets the label shown above Restart and Cancel.
 */
namespace Golems.WinForms;

internal sealed partial class GameResultFailureForm : Form
{
    public string Message
    {
        get => _messageLabel.Text;
        set => _messageLabel.Text = value;
    }

    public GameResultFailureForm()
    {
        InitializeComponent();
    }
}
