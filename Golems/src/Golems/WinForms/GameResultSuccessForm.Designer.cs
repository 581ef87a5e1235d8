namespace Golems.WinForms;

partial class GameResultSuccessForm
{
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
        _messageLabel = new System.Windows.Forms.Label();
        _continueButton = new System.Windows.Forms.Button();
        _cancelButton = new System.Windows.Forms.Button();
        var buttonPanel = new System.Windows.Forms.Panel();
        var tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();

        buttonPanel.SuspendLayout();
        tableLayoutPanel.SuspendLayout();
        SuspendLayout();

        // buttonPanel
        buttonPanel.Anchor = System.Windows.Forms.AnchorStyles.Top;
        buttonPanel.Controls.Add(_continueButton);
        buttonPanel.Controls.Add(_cancelButton);
        buttonPanel.Location = new System.Drawing.Point(11, 42);
        buttonPanel.Margin = new System.Windows.Forms.Padding(10);
        buttonPanel.Name = "buttonPanel";
        buttonPanel.Size = new System.Drawing.Size(162, 33);
        buttonPanel.TabIndex = 2;

        // _continueButton
        _continueButton.DialogResult = System.Windows.Forms.DialogResult.OK;
        _continueButton.Location = new System.Drawing.Point(3, 3);
        _continueButton.Name = "_continueButton";
        _continueButton.Size = new System.Drawing.Size(75, 27);
        _continueButton.TabIndex = 3;
        _continueButton.Text = "&Continue";
        _continueButton.UseVisualStyleBackColor = true;

        // _cancelButton
        _cancelButton.Location = new System.Drawing.Point(84, 3);
        _cancelButton.Name = "_cancelButton";
        _cancelButton.Size = new System.Drawing.Size(75, 27);
        _cancelButton.TabIndex = 4;
        _cancelButton.Text = "Cancel";
        _cancelButton.UseVisualStyleBackColor = true;

        // tableLayoutPanel
        tableLayoutPanel.AutoSize = true;
        tableLayoutPanel.ColumnCount = 1;
        tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        tableLayoutPanel.Controls.Add(_messageLabel, 0, 0);
        tableLayoutPanel.Controls.Add(buttonPanel, 0, 1);
        tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
        tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
        tableLayoutPanel.Name = "tableLayoutPanel";
        tableLayoutPanel.RowCount = 2;
        tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tableLayoutPanel.Size = new System.Drawing.Size(184, 85);
        tableLayoutPanel.TabIndex = 0;

        // _messageLabel
        _messageLabel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        _messageLabel.AutoSize = true;
        _messageLabel.Location = new System.Drawing.Point(13, 13);
        _messageLabel.Margin = new System.Windows.Forms.Padding(13, 13, 13, 0);
        _messageLabel.Name = "_messageLabel";
        _messageLabel.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
        _messageLabel.Size = new System.Drawing.Size(158, 19);
        _messageLabel.TabIndex = 1;
        _messageLabel.Text = "Message";
        _messageLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;

        // GameResultSuccessForm
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        AutoSize = true;
        AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        CancelButton = _cancelButton;
        ClientSize = new System.Drawing.Size(184, 85);
        Controls.Add(tableLayoutPanel);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "GameResultSuccessForm";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Success";
        buttonPanel.ResumeLayout(false);
        tableLayoutPanel.ResumeLayout(false);
        tableLayoutPanel.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
    #endregion

    private System.Windows.Forms.Label _messageLabel;
    private System.Windows.Forms.Button _continueButton;
    private System.Windows.Forms.Button _cancelButton;
}
