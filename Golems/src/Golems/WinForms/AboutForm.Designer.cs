namespace Golems.WinForms;

partial class AboutForm
{
	/// <summary>
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.IContainer components = null;

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Windows Form Designer generated code

	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		_iconPictureBox = new System.Windows.Forms.PictureBox();
		_okayButton = new System.Windows.Forms.Button();
		_productLabel = new System.Windows.Forms.Label();
		_gameModeLabel = new System.Windows.Forms.Label();
		_versionLabel = new System.Windows.Forms.Label();
		var tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
		tableLayoutPanel.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)_iconPictureBox).BeginInit();
		SuspendLayout();
		//
		// tableLayoutPanel
		//
		tableLayoutPanel.AutoSize = true;
		tableLayoutPanel.ColumnCount = 2;
		tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
		tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
		tableLayoutPanel.Controls.Add(_iconPictureBox, 0, 0);
		tableLayoutPanel.Controls.Add(_okayButton, 1, 3);
		tableLayoutPanel.Controls.Add(_productLabel, 1, 0);
		tableLayoutPanel.Controls.Add(_gameModeLabel, 1, 2);
		tableLayoutPanel.Controls.Add(_versionLabel, 1, 1);
		tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
		tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
		tableLayoutPanel.Name = "tableLayoutPanel";
		tableLayoutPanel.RowCount = 4;
		tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
		tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
		tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
		tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
		tableLayoutPanel.Size = new System.Drawing.Size(158, 117);
		tableLayoutPanel.TabIndex = 0;
		//
		// _iconPictureBox
		//
		_iconPictureBox.Location = new System.Drawing.Point(13, 13);
		_iconPictureBox.Margin = new System.Windows.Forms.Padding(13, 13, 3, 3);
		_iconPictureBox.Name = "_iconPictureBox";
		tableLayoutPanel.SetRowSpan(_iconPictureBox, 4);
		_iconPictureBox.Size = new System.Drawing.Size(40, 40);
		_iconPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
		_iconPictureBox.TabIndex = 0;
		_iconPictureBox.TabStop = false;
		//
		// _productLabel
		//
		_productLabel.AutoSize = true;
		_productLabel.Location = new System.Drawing.Point(59, 13);
		_productLabel.Margin = new System.Windows.Forms.Padding(3, 13, 13, 0);
		_productLabel.Name = "_productLabel";
		_productLabel.Size = new System.Drawing.Size(49, 15);
		_productLabel.TabIndex = 1;
		_productLabel.Text = "Product";
		_productLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
		//
		// _versionLabel
		//
		_versionLabel.AutoSize = true;
		_versionLabel.Location = new System.Drawing.Point(59, 28);
		_versionLabel.Margin = new System.Windows.Forms.Padding(3, 0, 13, 0);
		_versionLabel.Name = "_versionLabel";
		_versionLabel.Size = new System.Drawing.Size(45, 15);
		_versionLabel.TabIndex = 2;
		_versionLabel.Text = "Version";
		_versionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
		//
		// _gameModeLabel
		//
		_gameModeLabel.AutoSize = true;
		_gameModeLabel.Location = new System.Drawing.Point(59, 49);
		_gameModeLabel.Margin = new System.Windows.Forms.Padding(3, 6, 3, 0);
		_gameModeLabel.Name = "_gameModeLabel";
		_gameModeLabel.Size = new System.Drawing.Size(87, 15);
		_gameModeLabel.TabIndex = 3;
		_gameModeLabel.Text = "Game mode: ...";
		_gameModeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
		_gameModeLabel.Visible = false;
		//
		// _okayButton
		//
		_okayButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
		_okayButton.Location = new System.Drawing.Point(70, 77);
		_okayButton.Margin = new System.Windows.Forms.Padding(13);
		_okayButton.Name = "_okayButton";
		_okayButton.Size = new System.Drawing.Size(75, 27);
		_okayButton.TabIndex = 4;
		_okayButton.Text = "Okay";
		_okayButton.UseVisualStyleBackColor = true;
		//
		// AboutForm
		//
		AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
		AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		AutoSize = true;
		AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
		CancelButton = _okayButton;
		ClientSize = new System.Drawing.Size(158, 117);
		Controls.Add(tableLayoutPanel);
		FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		Name = "AboutForm";
		StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
		Text = "About";
		tableLayoutPanel.ResumeLayout(false);
		tableLayoutPanel.PerformLayout();
		((System.ComponentModel.ISupportInitialize)_iconPictureBox).EndInit();
		ResumeLayout(false);
		PerformLayout();
	}

	#endregion

	private System.Windows.Forms.PictureBox _iconPictureBox;
	private System.Windows.Forms.Label _productLabel;
	private System.Windows.Forms.Label _versionLabel;
	private System.Windows.Forms.Label _gameModeLabel;
	private System.Windows.Forms.Button _okayButton;
}
