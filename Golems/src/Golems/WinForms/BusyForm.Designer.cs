namespace Golems.WinForms;

partial class BusyForm
{
    /// <summary>
    ///  Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    ///  Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (this.components != null))
        {
            this.components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this._pleaseWaitLabel = new Label();
        this._backgroundWorker = new System.ComponentModel.BackgroundWorker();
        this.SuspendLayout();

        this._pleaseWaitLabel.AutoSize = true;
        this._pleaseWaitLabel.Location = new Point(12, 12);
        this._pleaseWaitLabel.Name = "_pleaseWaitLabel";
        this._pleaseWaitLabel.Size = new Size(74, 15);
        this._pleaseWaitLabel.TabIndex = 0;
        this._pleaseWaitLabel.Text = "Please wait...";

        this._backgroundWorker.DoWork += this.HandleBackgroundWorkerWorking;
        this._backgroundWorker.RunWorkerCompleted += this.HandleBackgroundWorkerWorkCompleted;

        this.AutoScaleDimensions = new SizeF(7F, 15F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.ClientSize = new Size(98, 39);
        this.ControlBox = false;
        this.Controls.Add(this._pleaseWaitLabel);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.Name = "BusyForm";
        this.ShowInTaskbar = false;
        this.StartPosition = FormStartPosition.CenterParent;
        this.Text = "Busy";
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    private Label _pleaseWaitLabel;
    private System.ComponentModel.BackgroundWorker _backgroundWorker;
}
