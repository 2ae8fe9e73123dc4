namespace up2date
{
	partial class MainForm
	{
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows フォーム デザイナで生成されたコード

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.btnNext = new System.Windows.Forms.Button();
			this.tt = new System.Windows.Forms.ToolTip(this.components);
			this.rdoAutoUpdate = new System.Windows.Forms.RadioButton();
			this.rdoCompile = new System.Windows.Forms.RadioButton();
			this.rdoUninstall = new System.Windows.Forms.RadioButton();
			this.chkCompile = new System.Windows.Forms.CheckBox();
			this.pnl1 = new System.Windows.Forms.Panel();
			this.lblCaption = new System.Windows.Forms.Label();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnBack = new System.Windows.Forms.Button();
			this.pnlBar = new System.Windows.Forms.Panel();
			this.progress = new System.Windows.Forms.ProgressBar();
			this.pnl2 = new System.Windows.Forms.Panel();
			this.lvUpdate = new System.Windows.Forms.ListView();
			this.colStatus = new System.Windows.Forms.ColumnHeader();
			this.colFilename = new System.Windows.Forms.ColumnHeader();
			this.colDate = new System.Windows.Forms.ColumnHeader();
			this.colDescription = new System.Windows.Forms.ColumnHeader();
			this.chkShowAll = new System.Windows.Forms.CheckBox();
			this.pnl1.SuspendLayout();
			this.pnl2.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnNext
			// 
			this.btnNext.Location = new System.Drawing.Point(404, 361);
			this.btnNext.Name = "btnNext";
			this.btnNext.Size = new System.Drawing.Size(81, 23);
			this.btnNext.TabIndex = 4;
			this.btnNext.Text = "次へ(&N)";
			this.btnNext.UseVisualStyleBackColor = true;
			this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
			// 
			// rdoAutoUpdate
			// 
			this.rdoAutoUpdate.AutoSize = true;
			this.rdoAutoUpdate.Checked = true;
			this.rdoAutoUpdate.Location = new System.Drawing.Point(12, 15);
			this.rdoAutoUpdate.Name = "rdoAutoUpdate";
			this.rdoAutoUpdate.Size = new System.Drawing.Size(131, 16);
			this.rdoAutoUpdate.TabIndex = 0;
			this.rdoAutoUpdate.TabStop = true;
			this.rdoAutoUpdate.Text = "ソフトウェアの自動更新";
			this.tt.SetToolTip(this.rdoAutoUpdate, "更新の確認、古いアセンブリの削除、ダウンロード、JITコンパイルを自動で行います");
			this.rdoAutoUpdate.UseVisualStyleBackColor = true;
			// 
			// rdoCompile
			// 
			this.rdoCompile.AutoSize = true;
			this.rdoCompile.Location = new System.Drawing.Point(12, 59);
			this.rdoCompile.Name = "rdoCompile";
			this.rdoCompile.Size = new System.Drawing.Size(86, 16);
			this.rdoCompile.TabIndex = 1;
			this.rdoCompile.Text = "JITコンパイル";
			this.tt.SetToolTip(this.rdoCompile, "コンパイル済みアセンブリを作成することによって起動が速くなる可能性があります");
			this.rdoCompile.UseVisualStyleBackColor = true;
			// 
			// rdoUninstall
			// 
			this.rdoUninstall.AutoSize = true;
			this.rdoUninstall.Location = new System.Drawing.Point(12, 81);
			this.rdoUninstall.Name = "rdoUninstall";
			this.rdoUninstall.Size = new System.Drawing.Size(170, 16);
			this.rdoUninstall.TabIndex = 2;
			this.rdoUninstall.Text = "コンパイル済みアセンブリの削除";
			this.tt.SetToolTip(this.rdoUninstall, "アンインストール時に使用して下さい");
			this.rdoUninstall.UseVisualStyleBackColor = true;
			// 
			// chkCompile
			// 
			this.chkCompile.AutoSize = true;
			this.chkCompile.Checked = true;
			this.chkCompile.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkCompile.Location = new System.Drawing.Point(34, 37);
			this.chkCompile.Name = "chkCompile";
			this.chkCompile.Size = new System.Drawing.Size(148, 16);
			this.chkCompile.TabIndex = 3;
			this.chkCompile.Text = "同時にJITコンパイルを行う";
			this.tt.SetToolTip(this.chkCompile, "ダウンロード後にJITコンパイルを実行します");
			this.chkCompile.UseVisualStyleBackColor = true;
			// 
			// pnl1
			// 
			this.pnl1.Controls.Add(this.chkCompile);
			this.pnl1.Controls.Add(this.rdoUninstall);
			this.pnl1.Controls.Add(this.rdoCompile);
			this.pnl1.Controls.Add(this.rdoAutoUpdate);
			this.pnl1.Location = new System.Drawing.Point(0, 54);
			this.pnl1.Name = "pnl1";
			this.pnl1.Size = new System.Drawing.Size(600, 300);
			this.pnl1.TabIndex = 1;
			// 
			// lblCaption
			// 
			this.lblCaption.BackColor = System.Drawing.Color.SteelBlue;
			this.lblCaption.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblCaption.ForeColor = System.Drawing.Color.White;
			this.lblCaption.Location = new System.Drawing.Point(0, 0);
			this.lblCaption.Name = "lblCaption";
			this.lblCaption.Padding = new System.Windows.Forms.Padding(20, 0, 0, 0);
			this.lblCaption.Size = new System.Drawing.Size(600, 51);
			this.lblCaption.TabIndex = 0;
			this.lblCaption.Text = "処理を選択してください";
			this.lblCaption.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(501, 361);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(81, 23);
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "キャンセル";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// btnBack
			// 
			this.btnBack.Enabled = false;
			this.btnBack.Location = new System.Drawing.Point(317, 361);
			this.btnBack.Name = "btnBack";
			this.btnBack.Size = new System.Drawing.Size(81, 23);
			this.btnBack.TabIndex = 3;
			this.btnBack.Text = "戻る(&B)";
			this.btnBack.UseVisualStyleBackColor = true;
			this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
			// 
			// pnlBar
			// 
			this.pnlBar.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.pnlBar.Location = new System.Drawing.Point(0, 335);
			this.pnlBar.Name = "pnlBar";
			this.pnlBar.Size = new System.Drawing.Size(600, 4);
			this.pnlBar.TabIndex = 7;
			// 
			// progress
			// 
			this.progress.Location = new System.Drawing.Point(7, 361);
			this.progress.Name = "progress";
			this.progress.Size = new System.Drawing.Size(304, 22);
			this.progress.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			this.progress.TabIndex = 8;
			this.progress.Visible = false;
			// 
			// pnl2
			// 
			this.pnl2.Controls.Add(this.chkShowAll);
			this.pnl2.Controls.Add(this.lvUpdate);
			this.pnl2.Location = new System.Drawing.Point(0, 54);
			this.pnl2.Name = "pnl2";
			this.pnl2.Size = new System.Drawing.Size(600, 300);
			this.pnl2.TabIndex = 10;
			this.pnl2.Visible = false;
			// 
			// lvUpdate
			// 
			this.lvUpdate.CheckBoxes = true;
			this.lvUpdate.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.colStatus,
			this.colFilename,
			this.colDate,
			this.colDescription});
			this.lvUpdate.FullRowSelect = true;
			this.lvUpdate.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.lvUpdate.Location = new System.Drawing.Point(12, 3);
			this.lvUpdate.Name = "lvUpdate";
			this.lvUpdate.Size = new System.Drawing.Size(570, 272);
			this.lvUpdate.TabIndex = 1;
			this.lvUpdate.UseCompatibleStateImageBehavior = false;
			this.lvUpdate.View = System.Windows.Forms.View.Details;
			this.lvUpdate.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.lvUpdate_ItemChecked);
			// 
			// colStatus
			// 
			this.colStatus.Text = "";
			this.colStatus.Width = 40;
			// 
			// colFilename
			// 
			this.colFilename.Text = "ファイル名";
			this.colFilename.Width = 130;
			// 
			// colDate
			// 
			this.colDate.Text = "更新日時";
			this.colDate.Width = 110;
			// 
			// colDescription
			// 
			this.colDescription.Text = "説明";
			this.colDescription.Width = 265;
			// 
			// chkShowAll
			// 
			this.chkShowAll.AutoSize = true;
			this.chkShowAll.Location = new System.Drawing.Point(12, 281);
			this.chkShowAll.Name = "chkShowAll";
			this.chkShowAll.Size = new System.Drawing.Size(239, 16);
			this.chkShowAll.TabIndex = 12;
			this.chkShowAll.Text = "最後に更新した情報と比較せず全て表示する";
			this.chkShowAll.UseVisualStyleBackColor = true;
			this.chkShowAll.CheckedChanged += new System.EventHandler(this.chkShowAll_CheckedChanged);
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(594, 389);
			this.Controls.Add(this.pnl1);
			this.Controls.Add(this.pnl2);
			this.Controls.Add(this.progress);
			this.Controls.Add(this.pnlBar);
			this.Controls.Add(this.btnBack);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.lblCaption);
			this.Controls.Add(this.btnNext);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.Text = "ソフトウェアの更新";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.pnl1.ResumeLayout(false);
			this.pnl1.PerformLayout();
			this.pnl2.ResumeLayout(false);
			this.pnl2.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.Button btnNext;
		private System.Windows.Forms.ToolTip tt;
		private System.Windows.Forms.Panel pnl1;
		private System.Windows.Forms.Label lblCaption;
		private System.Windows.Forms.RadioButton rdoUninstall;
		private System.Windows.Forms.RadioButton rdoCompile;
		private System.Windows.Forms.RadioButton rdoAutoUpdate;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnBack;
		private System.Windows.Forms.CheckBox chkCompile;
		private System.Windows.Forms.Panel pnlBar;
		private System.Windows.Forms.ProgressBar progress;
		private System.Windows.Forms.Panel pnl2;
		private System.Windows.Forms.ListView lvUpdate;
		private System.Windows.Forms.ColumnHeader colStatus;
		private System.Windows.Forms.ColumnHeader colFilename;
		private System.Windows.Forms.ColumnHeader colDate;
		private System.Windows.Forms.ColumnHeader colDescription;
		private System.Windows.Forms.CheckBox chkShowAll;
	}
}
