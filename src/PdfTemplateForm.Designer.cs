#pragma warning disable  1591  // missing comments

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	partial class PdfTemplateForm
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PdfTemplateForm));
			this.cancelButton = new System.Windows.Forms.Button();
			this.okButton = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.templateFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.javascriptFileLabel = new System.Windows.Forms.Label();
			this.javascriptFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.javascriptFileLabel2 = new System.Windows.Forms.Label();
			this.embedXmlCheckbox = new System.Windows.Forms.CheckBox();
			this.includeImageDataControl = new System.Windows.Forms.CheckBox();
			this.label4 = new System.Windows.Forms.Label();
			this.imageWidthLabel = new System.Windows.Forms.Label();
			this.imageHeightLabel = new System.Windows.Forms.Label();
			this.attachButton = new System.Windows.Forms.Button();
			this.removeAttachmentsButton = new System.Windows.Forms.Button();
			this.imageWidthControl = new System.Windows.Forms.NumericUpDown();
			this.imageHeightControl = new System.Windows.Forms.NumericUpDown();
			this.imageBackgroundLabel = new System.Windows.Forms.Label();
			this.attachedFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.selmevexColorPicker1 = new Selmevex.Core.Component.UI.Implementation.CommonControls.SelmevexColorPicker();
			this.javascriptFileEdit = new Selmevex.Core.Component.UI.Implementation.CommonControls.SelmevexButtonEdit();
			this.templateFileEdit = new Selmevex.Core.Component.UI.Implementation.CommonControls.SelmevexButtonEdit();
			this.attachmentsControl = new Selmevex.Core.Component.UI.Implementation.CommonControls.SelmevexGridControl();
			this.removeEmbeddedContentButton = new System.Windows.Forms.Button();
			this.embedButton = new System.Windows.Forms.Button();
			this.label8 = new System.Windows.Forms.Label();
			this.embeddedContentControl = new Selmevex.Core.Component.UI.Implementation.CommonControls.SelmevexGridControl();
			this.embeddedFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.embedMoveUpButton = new System.Windows.Forms.Button();
			this.embedMoveDownButton = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.imageWidthControl)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.imageHeightControl)).BeginInit();
			this.SuspendLayout();
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(343, 324);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 24;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.okButton.Location = new System.Drawing.Point(262, 324);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 23;
			this.okButton.Text = "OK";
			this.okButton.UseVisualStyleBackColor = true;
			this.okButton.Click += new System.EventHandler(this.OkButtonClick);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 12);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(73, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Template File:";
			// 
			// templateFileDialog
			// 
			this.templateFileDialog.DefaultExt = "*.pdf";
			this.templateFileDialog.Filter = "PDF Templates|*.pdf";
			this.templateFileDialog.Title = "Template File";
			// 
			// javascriptFileLabel
			// 
			this.javascriptFileLabel.AutoSize = true;
			this.javascriptFileLabel.Location = new System.Drawing.Point(12, 369);
			this.javascriptFileLabel.Name = "javascriptFileLabel";
			this.javascriptFileLabel.Size = new System.Drawing.Size(79, 13);
			this.javascriptFileLabel.TabIndex = 18;
			this.javascriptFileLabel.Text = "JavaScript File:";
			this.javascriptFileLabel.Visible = false;
			// 
			// javascriptFileDialog
			// 
			this.javascriptFileDialog.DefaultExt = "*.js";
			this.javascriptFileDialog.Filter = "JavaScript files|*.js";
			this.javascriptFileDialog.Title = "JavaScript File";
			// 
			// javascriptFileLabel2
			// 
			this.javascriptFileLabel2.AutoSize = true;
			this.javascriptFileLabel2.ForeColor = System.Drawing.Color.Gray;
			this.javascriptFileLabel2.Location = new System.Drawing.Point(97, 369);
			this.javascriptFileLabel2.Name = "javascriptFileLabel2";
			this.javascriptFileLabel2.Size = new System.Drawing.Size(266, 13);
			this.javascriptFileLabel2.TabIndex = 19;
			this.javascriptFileLabel2.Text = "(optional; if specified, this will be embedded in the PDF)";
			this.javascriptFileLabel2.Visible = false;
			// 
			// embedXmlCheckbox
			// 
			this.embedXmlCheckbox.AutoSize = true;
			this.embedXmlCheckbox.Location = new System.Drawing.Point(15, 313);
			this.embedXmlCheckbox.Name = "embedXmlCheckbox";
			this.embedXmlCheckbox.Size = new System.Drawing.Size(108, 17);
			this.embedXmlCheckbox.TabIndex = 10;
			this.embedXmlCheckbox.Text = "Embed XML data";
			this.embedXmlCheckbox.UseVisualStyleBackColor = true;
			this.embedXmlCheckbox.Visible = false;
			// 
			// includeImageDataControl
			// 
			this.includeImageDataControl.AutoSize = true;
			this.includeImageDataControl.Enabled = false;
			this.includeImageDataControl.Location = new System.Drawing.Point(53, 336);
			this.includeImageDataControl.Name = "includeImageDataControl";
			this.includeImageDataControl.Size = new System.Drawing.Size(122, 17);
			this.includeImageDataControl.TabIndex = 14;
			this.includeImageDataControl.Text = "Include view images";
			this.includeImageDataControl.UseVisualStyleBackColor = true;
			this.includeImageDataControl.Visible = false;
			this.includeImageDataControl.CheckedChanged += new System.EventHandler(this.IncludeImageDataControlCheckedChanged);
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(12, 202);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(69, 13);
			this.label4.TabIndex = 6;
			this.label4.Text = "Attachments:";
			// 
			// imageWidthLabel
			// 
			this.imageWidthLabel.AutoSize = true;
			this.imageWidthLabel.ForeColor = System.Drawing.Color.Gray;
			this.imageWidthLabel.Location = new System.Drawing.Point(185, 319);
			this.imageWidthLabel.Name = "imageWidthLabel";
			this.imageWidthLabel.Size = new System.Drawing.Size(32, 13);
			this.imageWidthLabel.TabIndex = 11;
			this.imageWidthLabel.Text = "width";
			this.imageWidthLabel.Visible = false;
			// 
			// imageHeightLabel
			// 
			this.imageHeightLabel.AutoSize = true;
			this.imageHeightLabel.ForeColor = System.Drawing.Color.Gray;
			this.imageHeightLabel.Location = new System.Drawing.Point(250, 319);
			this.imageHeightLabel.Name = "imageHeightLabel";
			this.imageHeightLabel.Size = new System.Drawing.Size(36, 13);
			this.imageHeightLabel.TabIndex = 12;
			this.imageHeightLabel.Text = "height";
			this.imageHeightLabel.Visible = false;
			// 
			// attachButton
			// 
			this.attachButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.attachButton.Location = new System.Drawing.Point(354, 218);
			this.attachButton.Name = "attachButton";
			this.attachButton.Size = new System.Drawing.Size(64, 23);
			this.attachButton.TabIndex = 8;
			this.attachButton.Text = "Add...";
			this.attachButton.UseVisualStyleBackColor = true;
			this.attachButton.Click += new System.EventHandler(this.AttachButtonClick);
			// 
			// removeAttachmentsButton
			// 
			this.removeAttachmentsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.removeAttachmentsButton.Location = new System.Drawing.Point(354, 264);
			this.removeAttachmentsButton.Name = "removeAttachmentsButton";
			this.removeAttachmentsButton.Size = new System.Drawing.Size(64, 23);
			this.removeAttachmentsButton.TabIndex = 9;
			this.removeAttachmentsButton.Text = "Remove";
			this.removeAttachmentsButton.UseVisualStyleBackColor = true;
			this.removeAttachmentsButton.Click += new System.EventHandler(this.RemoveAttachmentsButtonClick);
			// 
			// imageWidthControl
			// 
			this.imageWidthControl.Enabled = false;
			this.imageWidthControl.Increment = new decimal(new int[] {
            100,
            0,
            0,
            0});
			this.imageWidthControl.Location = new System.Drawing.Point(188, 335);
			this.imageWidthControl.Maximum = new decimal(new int[] {
            9999999,
            0,
            0,
            0});
			this.imageWidthControl.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.imageWidthControl.Name = "imageWidthControl";
			this.imageWidthControl.Size = new System.Drawing.Size(58, 20);
			this.imageWidthControl.TabIndex = 15;
			this.imageWidthControl.Value = new decimal(new int[] {
            400,
            0,
            0,
            0});
			this.imageWidthControl.Visible = false;
			// 
			// imageHeightControl
			// 
			this.imageHeightControl.Enabled = false;
			this.imageHeightControl.Increment = new decimal(new int[] {
            100,
            0,
            0,
            0});
			this.imageHeightControl.Location = new System.Drawing.Point(253, 335);
			this.imageHeightControl.Maximum = new decimal(new int[] {
            9999999,
            0,
            0,
            0});
			this.imageHeightControl.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.imageHeightControl.Name = "imageHeightControl";
			this.imageHeightControl.Size = new System.Drawing.Size(58, 20);
			this.imageHeightControl.TabIndex = 16;
			this.imageHeightControl.Value = new decimal(new int[] {
            400,
            0,
            0,
            0});
			this.imageHeightControl.Visible = false;
			// 
			// imageBackgroundLabel
			// 
			this.imageBackgroundLabel.AutoSize = true;
			this.imageBackgroundLabel.ForeColor = System.Drawing.Color.Gray;
			this.imageBackgroundLabel.Location = new System.Drawing.Point(315, 319);
			this.imageBackgroundLabel.Name = "imageBackgroundLabel";
			this.imageBackgroundLabel.Size = new System.Drawing.Size(64, 13);
			this.imageBackgroundLabel.TabIndex = 13;
			this.imageBackgroundLabel.Text = "background";
			this.imageBackgroundLabel.Visible = false;
			// 
			// attachedFileDialog
			// 
			this.attachedFileDialog.Multiselect = true;
			this.attachedFileDialog.Title = "Attach Files";
			// 
			// selmevexColorPicker1
			// 
			this.selmevexColorPicker1.Color = System.Drawing.Color.White;
			this.selmevexColorPicker1.Location = new System.Drawing.Point(318, 335);
			this.selmevexColorPicker1.Name = "selmevexColorPicker1";
			this.selmevexColorPicker1.Size = new System.Drawing.Size(98, 20);
			this.selmevexColorPicker1.TabIndex = 1;
			this.selmevexColorPicker1.Visible = false;
			// 
			// javascriptFileEdit
			// 
			this.javascriptFileEdit.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.javascriptFileEdit.AutoSize = true;
			this.javascriptFileEdit.ErrorText = "";
			this.javascriptFileEdit.Location = new System.Drawing.Point(15, 385);
			this.javascriptFileEdit.Name = "javascriptFileEdit";
			this.javascriptFileEdit.Size = new System.Drawing.Size(403, 23);
			this.javascriptFileEdit.TabIndex = 20;
			this.javascriptFileEdit.Visible = false;
			// 
			// templateFileEdit
			// 
			this.templateFileEdit.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.templateFileEdit.AutoSize = true;
			this.templateFileEdit.ErrorText = "";
			this.templateFileEdit.Location = new System.Drawing.Point(15, 28);
			this.templateFileEdit.Name = "templateFileEdit";
			this.templateFileEdit.Size = new System.Drawing.Size(403, 23);
			this.templateFileEdit.TabIndex = 1;
			// 
			// attachmentsControl
			// 
			this.attachmentsControl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.attachmentsControl.DataSource = null;
			this.attachmentsControl.EnableFiltering = false;
			this.attachmentsControl.Location = new System.Drawing.Point(15, 218);
			this.attachmentsControl.Name = "attachmentsControl";
			this.attachmentsControl.SelectedRow = null;
			this.attachmentsControl.ShowColumnHeader = false;
			this.attachmentsControl.Size = new System.Drawing.Size(333, 69);
			this.attachmentsControl.TabIndex = 7;
			// 
			// removeEmbeddedContentButton
			// 
			this.removeEmbeddedContentButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.removeEmbeddedContentButton.Location = new System.Drawing.Point(354, 142);
			this.removeEmbeddedContentButton.Name = "removeEmbeddedContentButton";
			this.removeEmbeddedContentButton.Size = new System.Drawing.Size(64, 23);
			this.removeEmbeddedContentButton.TabIndex = 5;
			this.removeEmbeddedContentButton.Text = "Remove";
			this.removeEmbeddedContentButton.UseVisualStyleBackColor = true;
			this.removeEmbeddedContentButton.Click += new System.EventHandler(this.RemoveEmbeddedContentButtonClick);
			// 
			// embedButton
			// 
			this.embedButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.embedButton.Location = new System.Drawing.Point(354, 96);
			this.embedButton.Name = "embedButton";
			this.embedButton.Size = new System.Drawing.Size(64, 23);
			this.embedButton.TabIndex = 4;
			this.embedButton.Text = "Add...";
			this.embedButton.UseVisualStyleBackColor = true;
			this.embedButton.Click += new System.EventHandler(this.EmbedButtonClick);
			// 
			// label8
			// 
			this.label8.AutoSize = true;
			this.label8.Location = new System.Drawing.Point(12, 80);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(101, 13);
			this.label8.TabIndex = 2;
			this.label8.Text = "Embedded Content:";
			// 
			// embeddedContentControl
			// 
			this.embeddedContentControl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.embeddedContentControl.DataSource = null;
			this.embeddedContentControl.EnableFiltering = false;
			this.embeddedContentControl.Location = new System.Drawing.Point(15, 96);
			this.embeddedContentControl.Name = "embeddedContentControl";
			this.embeddedContentControl.SelectedRow = null;
			this.embeddedContentControl.ShowColumnHeader = false;
			this.embeddedContentControl.Size = new System.Drawing.Size(333, 69);
			this.embeddedContentControl.TabIndex = 3;
			// 
			// embeddedFileDialog
			// 
			this.embeddedFileDialog.Filter = "PDF files|*.pdf|Image files|*.tif;*.jpg;*.bmp;*.gif;*.png";
			this.embeddedFileDialog.Multiselect = true;
			this.embeddedFileDialog.Title = "Embed Files";
			// 
			// embedMoveUpButton
			// 
			this.embedMoveUpButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.embedMoveUpButton.Image = ((System.Drawing.Image)(resources.GetObject("embedMoveUpButton.Image")));
			this.embedMoveUpButton.Location = new System.Drawing.Point(354, 119);
			this.embedMoveUpButton.Name = "embedMoveUpButton";
			this.embedMoveUpButton.Size = new System.Drawing.Size(25, 23);
			this.embedMoveUpButton.TabIndex = 8;
			this.embedMoveUpButton.UseVisualStyleBackColor = true;
			this.embedMoveUpButton.Click += new System.EventHandler(this.EmbedMoveUpButtonClick);
			// 
			// embedMoveDownButton
			// 
			this.embedMoveDownButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.embedMoveDownButton.Image = ((System.Drawing.Image)(resources.GetObject("embedMoveDownButton.Image")));
			this.embedMoveDownButton.Location = new System.Drawing.Point(393, 119);
			this.embedMoveDownButton.Name = "embedMoveDownButton";
			this.embedMoveDownButton.Size = new System.Drawing.Size(25, 23);
			this.embedMoveDownButton.TabIndex = 25;
			this.embedMoveDownButton.UseVisualStyleBackColor = true;
			this.embedMoveDownButton.Click += new System.EventHandler(this.EmbedMoveDownButtonClick);
			// 
			// PdfTemplateForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.White;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(430, 359);
			this.Controls.Add(this.embedMoveDownButton);
			this.Controls.Add(this.removeEmbeddedContentButton);
			this.Controls.Add(this.embedButton);
			this.Controls.Add(this.label8);
			this.Controls.Add(this.embeddedContentControl);
			this.Controls.Add(this.selmevexColorPicker1);
			this.Controls.Add(this.imageHeightControl);
			this.Controls.Add(this.imageWidthControl);
			this.Controls.Add(this.removeAttachmentsButton);
			this.Controls.Add(this.embedMoveUpButton);
			this.Controls.Add(this.attachButton);
			this.Controls.Add(this.javascriptFileEdit);
			this.Controls.Add(this.templateFileEdit);
			this.Controls.Add(this.javascriptFileLabel2);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.imageBackgroundLabel);
			this.Controls.Add(this.imageHeightLabel);
			this.Controls.Add(this.imageWidthLabel);
			this.Controls.Add(this.javascriptFileLabel);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.includeImageDataControl);
			this.Controls.Add(this.embedXmlCheckbox);
			this.Controls.Add(this.attachmentsControl);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.KeyPreview = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(446, 397);
			this.Name = "PdfTemplateForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "PDF Template Settings";
			((System.ComponentModel.ISupportInitialize)(this.imageWidthControl)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.imageHeightControl)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Label label1;
		private Selmevex.Core.Component.UI.Implementation.CommonControls.SelmevexButtonEdit templateFileEdit;
		private System.Windows.Forms.OpenFileDialog templateFileDialog;
		private System.Windows.Forms.Label javascriptFileLabel;
		private Selmevex.Core.Component.UI.Implementation.CommonControls.SelmevexButtonEdit javascriptFileEdit;
		private System.Windows.Forms.OpenFileDialog javascriptFileDialog;
		private System.Windows.Forms.Label javascriptFileLabel2;
		private System.Windows.Forms.CheckBox embedXmlCheckbox;
		private System.Windows.Forms.CheckBox includeImageDataControl;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label imageWidthLabel;
		private System.Windows.Forms.Label imageHeightLabel;
		private System.Windows.Forms.Button attachButton;
		private System.Windows.Forms.Button removeAttachmentsButton;
		private System.Windows.Forms.NumericUpDown imageWidthControl;
		private System.Windows.Forms.NumericUpDown imageHeightControl;
		private Selmevex.Core.Component.UI.Implementation.CommonControls.SelmevexColorPicker selmevexColorPicker1;
		private System.Windows.Forms.Label imageBackgroundLabel;
		private System.Windows.Forms.OpenFileDialog attachedFileDialog;
		private Selmevex.Core.Component.UI.Implementation.CommonControls.SelmevexGridControl attachmentsControl;
		private System.Windows.Forms.Button removeEmbeddedContentButton;
		private System.Windows.Forms.Button embedButton;
		private System.Windows.Forms.Label label8;
		private Selmevex.Core.Component.UI.Implementation.CommonControls.SelmevexGridControl embeddedContentControl;
		private System.Windows.Forms.OpenFileDialog embeddedFileDialog;
		private System.Windows.Forms.Button embedMoveUpButton;
		private System.Windows.Forms.Button embedMoveDownButton;
	}
}
#pragma warning restore  1591  // missing comments
