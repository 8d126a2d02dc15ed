namespace samane_send2
{
	partial class Form1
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
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			progressBar1 = new ProgressBar();
			panel1 = new Panel();
			label1 = new Label();
			panel1.SuspendLayout();
			SuspendLayout();
			// 
			// progressBar1
			// 
			progressBar1.Dock = DockStyle.Fill;
			progressBar1.Location = new Point(7, 6);
			progressBar1.Margin = new Padding(4);
			progressBar1.Name = "progressBar1";
			progressBar1.Size = new Size(861, 252);
			progressBar1.TabIndex = 0;
			progressBar1.Click += progressBar1_Click;
			// 
			// panel1
			// 
			panel1.Controls.Add(label1);
			panel1.Dock = DockStyle.Bottom;
			panel1.Location = new Point(7, 188);
			panel1.Margin = new Padding(4);
			panel1.Name = "panel1";
			panel1.Padding = new Padding(14, 12, 14, 12);
			panel1.Size = new Size(861, 70);
			panel1.TabIndex = 1;
			// 
			// label1
			// 
			label1.Dock = DockStyle.Fill;
			label1.Location = new Point(14, 12);
			label1.Margin = new Padding(4, 0, 4, 0);
			label1.Name = "label1";
			label1.Size = new Size(833, 46);
			label1.TabIndex = 0;
			label1.Text = "label1";
			label1.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// Form1
			// 
			AutoScaleDimensions = new SizeF(9F, 19F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(875, 264);
			Controls.Add(panel1);
			Controls.Add(progressBar1);
			Font = new Font("Ravand Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point);
			FormBorderStyle = FormBorderStyle.None;
			Margin = new Padding(4);
			Name = "Form1";
			Padding = new Padding(7, 6, 7, 6);
			RightToLeft = RightToLeft.Yes;
			RightToLeftLayout = true;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Form1";
			Load += Form1_Load;
			Shown += Form1_Shown;
			panel1.ResumeLayout(false);
			ResumeLayout(false);
		}

		#endregion

		private ProgressBar progressBar1;
		private Panel panel1;
		private Label label1;
	}
}
