/*
 * Shows a CAPTCHA image and prompt in a fixed-size dialog and collects the typed answer in
 * Response. Each text change enables Go only when Validator matches; Go, or Return in the box,
 * sets DialogResult to OK.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Windows.Forms;

namespace Habbo
{
	public class CAPTCHADialogue : Form
	{
		private IContainer components;
		private PictureBox pbxCAPTCHA;
		private Label lblRequest;
		private TextBox txtResponse;
		private Button btnSave;
		/// <summary>
		/// IsMatch accepts a match anywhere in the text, so only an anchored pattern constrains the
		/// whole answer; the default accepts anything, even empty.
		/// </summary>
		public Regex Validator = new Regex(".*");
		public string Response
		{
			get { return this.txtResponse.Text; }
		}
		public string Request
		{
			set { this.lblRequest.Text = value; }
		}
		public Image Captcha
		{
			set { this.pbxCAPTCHA.Image = value; }
		}
		public CAPTCHADialogue()
		{
			InitializeComponent();
		}
		private void txtResponse_TextChanged(object sender, EventArgs e)
		{
			this.btnSave.Enabled = this.Validator.IsMatch(this.Response);
		}
		private void btnSave_Click(object sender, EventArgs e)
		{
			this.DialogResult = System.Windows.Forms.DialogResult.OK;
		}
		private void txtResponse_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				// PerformClick fires nothing while Go is disabled.
				this.btnSave.PerformClick();
			}
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.pbxCAPTCHA = new System.Windows.Forms.PictureBox();
			this.lblRequest = new System.Windows.Forms.Label();
			this.txtResponse = new System.Windows.Forms.TextBox();
			this.btnSave = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.pbxCAPTCHA)).BeginInit();
			this.SuspendLayout();
			this.pbxCAPTCHA.Location = new System.Drawing.Point(12, 47);
			this.pbxCAPTCHA.Name = "pbxCAPTCHA";
			this.pbxCAPTCHA.Size = new System.Drawing.Size(200, 60);
			this.pbxCAPTCHA.TabIndex = 0;
			this.pbxCAPTCHA.TabStop = false;
			this.lblRequest.Location = new System.Drawing.Point(12, 9);
			this.lblRequest.Name = "lblRequest";
			this.lblRequest.Size = new System.Drawing.Size(201, 35);
			this.lblRequest.TabIndex = 1;
			this.lblRequest.Text = "Please input the below CAPTCHA.";
			this.lblRequest.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.txtResponse.Location = new System.Drawing.Point(12, 113);
			this.txtResponse.Name = "txtResponse";
			this.txtResponse.Size = new System.Drawing.Size(152, 20);
			this.txtResponse.TabIndex = 2;
			this.txtResponse.TextChanged += new System.EventHandler(this.txtResponse_TextChanged);
			this.txtResponse.KeyUp += new System.Windows.Forms.KeyEventHandler(this.txtResponse_KeyUp);
			this.btnSave.Location = new System.Drawing.Point(170, 113);
			this.btnSave.Name = "btnSave";
			this.btnSave.Size = new System.Drawing.Size(43, 23);
			this.btnSave.TabIndex = 3;
			this.btnSave.Text = "Go";
			this.btnSave.UseVisualStyleBackColor = true;
			this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
			base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			base.ClientSize = new System.Drawing.Size(225, 145);
			base.Controls.Add(this.btnSave);
			base.Controls.Add(this.txtResponse);
			base.Controls.Add(this.lblRequest);
			base.Controls.Add(this.pbxCAPTCHA);
			base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			base.MaximizeBox = false;
			base.Name = "CAPTCHADialogue";
			base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "CAPTCHA Input Dialogue";
			((System.ComponentModel.ISupportInitialize)(this.pbxCAPTCHA)).EndInit();
			base.ResumeLayout(false);
			base.PerformLayout();
		}
	}
}
