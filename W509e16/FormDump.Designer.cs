namespace W509e16
{
	partial class FormDump
	{
		/// <summary>
		/// 必要なデザイナー変数です。
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Button buttonClose;
		private System.Windows.Forms.TextBox textBoxDump;

		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region フォーム デザイナーで生成されたコード

		/// <summary>
		/// デザイナー サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディターで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.buttonClose = new System.Windows.Forms.Button();
			this.textBoxDump = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// buttonClose
			// 
			this.buttonClose.Location = new System.Drawing.Point(148, 236);
			this.buttonClose.Name = "buttonClose";
			this.buttonClose.Size = new System.Drawing.Size(93, 24);
			this.buttonClose.TabIndex = 0;
			this.buttonClose.Text = "Close";
			this.buttonClose.UseVisualStyleBackColor = true;
			this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
			// 
			// textBoxDump
			// 
			this.textBoxDump.Font = new System.Drawing.Font("ＭＳ ゴシック", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.textBoxDump.Location = new System.Drawing.Point(10, 12);
			this.textBoxDump.Multiline = true;
			this.textBoxDump.Name = "textBoxDump";
			this.textBoxDump.ReadOnly = true;
			this.textBoxDump.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBoxDump.Size = new System.Drawing.Size(371, 218);
			this.textBoxDump.TabIndex = 1;
			this.textBoxDump.WordWrap = false;
			// 
			// FormDump
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(393, 266);
			this.Controls.Add(this.textBoxDump);
			this.Controls.Add(this.buttonClose);
			this.Name = "FormDump";
			this.Text = "Memory Dump";
			this.Load += new System.EventHandler(this.FormDump_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
	}
}
