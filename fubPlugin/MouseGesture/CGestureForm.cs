/*
 * A modal dialog that records a right-button mouse gesture drawn over lblGesture as keypad digits
 * (8 up, 2 down, 4 left, 6 right), shown as arrows in lblCommand. Mouse down starts recording,
 * each move may append a direction, and mouse up enables OK only when the gesture text and
 * btnMouseGesture.Tag are both set. Reset puts the dialog in add mode, where OK raises AddGesture
 * and keeps the dialog open. Setting Gesture switches it to edit mode, where OK closes with
 * DialogResult.OK.
 */
namespace fubPlugin {
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	internal sealed class CGestureForm : System.Windows.Forms.Form{
		internal System.Windows.Forms.Label lblCommand;
		private System.Windows.Forms.Button btnCancel;
		internal System.Windows.Forms.Button btnOK;
		internal System.Windows.Forms.Button btnMouseGesture;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.Label lblGesture;
		public event System.ComponentModel.CancelEventHandler AddGesture;
		private System.Drawing.Point RightButtonDownPoint;
		private System.Drawing.Point GesturePoint;
		private bool isGesture;
		/// <summary>
		/// Screen-pixel distance along the dominant axis that a move must strictly exceed before a
		/// direction is recorded.
		/// </summary>
		public int MouseGestureSensitivity=30;
		/// <summary>
		/// Last digit appended, so that a run of moves in one direction adds only one arrow.
		/// </summary>
		private string LastGestureCommand="";
		internal System.Windows.Forms.ContextMenu cmnCommand;

		/// <summary> 
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public readonly static CGestureForm Instance=new CGestureForm();

		public CGestureForm()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}
		/// <summary>
		/// DialogResult.None keeps the form open when OK is clicked, and btnOK_Click detects add
		/// mode because the button text is not "OK".
		/// </summary>
		public void Reset(){
			lblCommand.Text=null;
			btnMouseGesture.Text="命令を選択してください";
			btnMouseGesture.Tag=null;

			btnOK.Enabled=false;
			btnOK.Text="追加";

			btnCancel.Text="閉じる";
			btnOK.DialogResult=DialogResult.None;
		}
		public MouseGestureInfo Gesture{
			get{
				MouseGestureInfo mg=new MouseGestureInfo();

				// The label holds arrows, so they are mapped back to digits: "↑→" becomes "86".
				mg.Command=lblCommand.Text

					.Replace("↑","8")
					.Replace("↓","2")
					.Replace("←","4")
					.Replace("→","6"); //上下左右はキーパッドなんかの配置に合わせてみました

				mg.Text=btnMouseGesture.Text;

				// Tag must be non-null here, or ToString throws.
				mg.Tag=btnMouseGesture.Tag.ToString();

				return mg;
			}
			set{
				lblCommand.Text=value.Command
					.Replace("8","↑")
					.Replace("2","↓")
					.Replace("4","←")
					.Replace("6","→"); //上下左右はキーパッドなんかの配置に合わせてみました

				btnMouseGesture.Text=value.Text;

				btnMouseGesture.Tag=value.Tag;

				btnOK.Enabled=true;
				btnOK.DialogResult=DialogResult.OK;
				btnOK.Text="OK";

				btnCancel.Text="キャンセル";
			}
		}
		/// <summary> 
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing ){
			if( disposing ){
				if(components != null){
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary> 
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent(){
			this.lblCommand = new System.Windows.Forms.Label();
			this.btnMouseGesture = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.lblGesture = new System.Windows.Forms.Label();
			this.cmnCommand=new System.Windows.Forms.ContextMenu();
			this.SuspendLayout();
			// 
			// lblCommand
			// 
			this.lblCommand.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.lblCommand.Location = new System.Drawing.Point(8, 336);
			this.lblCommand.Name = "lblCommand";
			this.lblCommand.Size = new System.Drawing.Size(384, 24);
			this.lblCommand.TabIndex = 1;
			this.lblCommand.TextAlign=ContentAlignment.MiddleLeft;
			// 
			// btnMouseGesture
			// 
			this.btnMouseGesture.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.btnMouseGesture.Location = new System.Drawing.Point(8, 368);
			this.btnMouseGesture.Name = "btnMouseGesture";
			this.btnMouseGesture.Size = new System.Drawing.Size(208, 24);
			this.btnMouseGesture.TabIndex = 9;
			this.btnMouseGesture.Click += new System.EventHandler(this.btnMouseGesture_Click);
			this.btnMouseGesture.TextAlign=ContentAlignment.MiddleLeft;
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnCancel.Location = new System.Drawing.Point(312, 368);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(80, 24);
			this.btnCancel.TabIndex = 11;
			this.btnCancel.Text = "キャンセル";
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnOK.Location = new System.Drawing.Point(224, 368);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(80, 24);
			this.btnOK.TabIndex = 10;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// tabPage1
			// 
			this.tabPage1.Location = new System.Drawing.Point(4, 21);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size(424, 327);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "マウス操作";
			// 
			// tabPage2
			// 
			this.tabPage2.Location = new System.Drawing.Point(4, 21);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Size = new System.Drawing.Size(424, 327);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "マウスジェスチャ";
			// 
			// lblGesture
			// 
			this.lblGesture.Location = new System.Drawing.Point(0, 0);
			this.lblGesture.Name = "lblGesture";
			this.lblGesture.Size = new System.Drawing.Size(408, 336);
			this.lblGesture.TabIndex = 0;
			this.lblGesture.Text = "このパネル上でジェスチャーをしてください";
			this.lblGesture.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.lblGesture.MouseUp += new System.Windows.Forms.MouseEventHandler(this.lblGesture_MouseUp);
			this.lblGesture.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblGesture_MouseMove);
			this.lblGesture.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lblGesture_MouseDown);
			// 
			// CGestureForm
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(402, 399);
			this.Controls.Add(btnCancel);
			this.Controls.Add(btnOK);
			this.Controls.Add(btnMouseGesture);
			this.Controls.Add(lblCommand);
			this.Controls.Add(lblGesture);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "CGestureForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "このパネル上でジェスチャーをしてください";
			this.ResumeLayout(false);
		}
		#endregion

		private void lblGesture_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
			if(e.Button==MouseButtons.Right) {
				// Screen coordinates from Cursor.Position are used rather than e.Location,
				// matching the checks in MouseMove.
				RightButtonDownPoint=GesturePoint=Cursor.Position;
				lblCommand.Text="";
				LastGestureCommand="";
				isGesture=true;
			}
		}

		private void lblGesture_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e) {
			if(isGesture==true) {
				string cmd="";

				int y,x;
				y=Cursor.Position.Y-GesturePoint.Y;
				x=Cursor.Position.X-GesturePoint.X;
				// When the two offsets are equal, the move counts as horizontal. Example with
				// sensitivity 30: 40 right and 10 down gives "6", and GesturePoint moves to the
				// cursor.
				if(Math.Abs(x)<Math.Abs(y)) {
					if(MouseGestureSensitivity<Math.Abs(y)) {
						// The reference point moves only once a step is recorded, so small
						// movements add up until they pass the threshold.
						GesturePoint=Cursor.Position;
						if(0<y) {
							cmd="2";
						}
						else {
							cmd="8";
						}
					}
				}
				else {
					if(MouseGestureSensitivity<Math.Abs(x)) {
						GesturePoint=Cursor.Position;
						if(0<x) {
							cmd="6";
						}
						else {
							cmd="4";
						}
					}
				}
				if(""!=cmd) {
					if(cmd!=LastGestureCommand) {
						lblCommand.Text+=cmd.Replace("8","↑")
							.Replace("2","↓")
							.Replace("4","←")
							.Replace("6","→");
						LastGestureCommand=cmd;
					}
				}
			}
		}

		private void lblGesture_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e) {
			if(e.Button==MouseButtons.Right){
				isGesture=false;
				// A command must also have been chosen, meaning Tag is set, before adding is
				// allowed.
				if(null!=lblCommand.Text&&""!=lblCommand.Text
					&&null!=btnMouseGesture.Tag) {
					btnOK.Enabled=true;
				}
				else {
					btnOK.Enabled=false;
				}
			}
		}

		private void btnMouseGesture_Click(object sender, System.EventArgs e) {
			if(0<cmnCommand.MenuItems.Count) {	// メニュー定義ファイルが読めなければ空
				cmnCommand.MenuItems[0].Visible=false;	//最初の要素を非表示にする
			}
			cmnCommand.Show(btnMouseGesture,new System.Drawing.Point(0,btnMouseGesture.Height));
		}

		private void btnOK_Click(object sender,EventArgs e){
			if("OK"!=btnOK.Text){//登録時　リネーム処理ではない
				CancelEventArgs ce=new System.ComponentModel.CancelEventArgs();
				// A subscriber sets Cancel to reject the gesture as already in use. Otherwise the
				// form resets for the next entry.
				AddGesture(this,ce);
				if(ce.Cancel) {
					MessageBox.Show(this,"このジェスチャーは既に使用されています。", "追加できませんでした", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				else{
					Reset();
				}
			}
		}
	}
}
