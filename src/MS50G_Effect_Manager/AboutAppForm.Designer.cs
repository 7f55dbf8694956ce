using System;
using System.Drawing;
using System.Windows.Forms;
namespace MS50G_Effect_Manager
{
	public partial class AboutAppForm : System.Windows.Forms.Form
	{

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					DisposeComponents();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}
		private void DisposeComponents()
		{
			System.ComponentModel.Container container = this.components;

			if ((container != null))
			{
				((System.IDisposable)container).Dispose();
			}
		}

		//メモ : 以下のプロシージャは、Windows フォーム デザイナで必要です。
		//Windows フォーム デザイナを使用して変更できます。
		//コード エディタでは、変更できません。
		private void InitializeComponent()
		{
			this.CopyrightLabel = new System.Windows.Forms.Label();
			this.VersioLabel = new System.Windows.Forms.Label();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutAppForm));
			((System.ComponentModel.ISupportInitialize)this.pictureBox1).BeginInit();
			this.SuspendLayout();
			//
			//CopyrightLabel
			//
			this.CopyrightLabel.AutoSize = true;
			this.CopyrightLabel.Font = new System.Drawing.Font("Arial", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, System.Convert.ToByte(0));
			this.CopyrightLabel.Location = new System.Drawing.Point(24, 64);
			this.CopyrightLabel.Name = "CopyrightLabel";
			this.CopyrightLabel.Size = new System.Drawing.Size(59, 15);
			this.CopyrightLabel.TabIndex = 0;
			this.CopyrightLabel.Text = "Copyright";
			//
			//VersioLabel
			//
			this.VersioLabel.AutoSize = true;
			this.VersioLabel.Font = new System.Drawing.Font("Arial", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, System.Convert.ToByte(0));
			this.VersioLabel.Location = new System.Drawing.Point(97, 24);
			this.VersioLabel.Name = "VersioLabel";
			this.VersioLabel.Size = new System.Drawing.Size(92, 15);
			this.VersioLabel.TabIndex = 1;
			this.VersioLabel.Text = "Version Display";
			//
			//PictureBox1
			//
			this.pictureBox1.Image = (System.Drawing.Image)resources.GetObject("pictureBox1.Image");
			this.pictureBox1.Location = new System.Drawing.Point(55, 16);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(32, 32);
			this.pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
			this.pictureBox1.TabIndex = 2;
			this.pictureBox1.TabStop = false;
			//
			//AboutAppForm
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 12f);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(364, 88);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.VersioLabel);
			this.Controls.Add(this.CopyrightLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutAppForm";
			this.ShowIcon = false;
			this.Text = "About MS-50G Effect Manager";
			((System.ComponentModel.ISupportInitialize)this.pictureBox1).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		private System.Windows.Forms.Label CopyrightLabel;
		private System.Windows.Forms.Label VersioLabel;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.ComponentModel.Container components;
	}
}
