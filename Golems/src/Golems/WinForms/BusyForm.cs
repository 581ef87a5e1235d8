using System.ComponentModel;

namespace Golems.WinForms;

/// <summary>
///  Form for waiting on a blocking operation that runs in a background worker.
/// </summary>
internal partial class BusyForm : Form
{
    /// <summary>
    /// Runs on the background worker's thread, not the UI thread, so it must not touch controls.
    /// </summary>
    private readonly Func<object?> _work;
    private bool _allowClose;

    public BusyForm(Func<object?> work)
    {
        this.InitializeComponent();
        _work = work;
    }

    /// <summary>
    ///  Gets the error that the work done in the background produced.
    /// </summary>
    /// <remarks>
    ///  This will be <see langword="null"/> if the work completed successfully.
    /// </remarks>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Exception? Error { get; private set; }

    /// <summary>
    ///  Gets the result of the work done in the background.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public object? Result { get; private set; }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Started after base.OnLoad so the work begins once the form is loading; completion then
        // closes the form that ShowDialog is blocking on.
        _backgroundWorker.RunWorkerAsync();
    }

    /// <summary>
    /// Closing is refused until the work completes, so the user cannot dismiss the dialog while the
    /// task is still running.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
        }

        base.OnFormClosing(e);
    }

    private void HandleBackgroundWorkerWorking(object sender, DoWorkEventArgs e)
    {
        e.Result = _work();
    }

    private void HandleBackgroundWorkerWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        this.Error = e.Error;
        // Result is cleared on error so a failed run never exposes a stale or partial value.
        this.Result = e.Error is null ? e.Result : null;
        // Set before Close so that the OnFormClosing check lets this close through.
        _allowClose = true;
        this.Close();
    }
}
