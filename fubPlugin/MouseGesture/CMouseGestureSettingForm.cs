/*
 * A modal settings dialog that edits mouse-button assignments and a list of mouse gestures, moving
 * them to and from a MouseGestureOption through the option property. LoadMenu builds the command
 * menu from menu.xml, or from menu.default in the application folder, and hands it to the shared
 * CGestureForm. Each assignment button records its slot in m_ClickedButton before it pops up that
 * menu, and MenuItem_Click writes the chosen command's text and tag into that slot. Gestures are
 * added or edited in CGestureForm, and new ones come back through the AddGesture event, which is
 * subscribed only once LoadMenu has read and parsed a menu file. Gesture strings are stored with
 * the digits 8, 2, 4 and 6 and shown as arrows.
 */
using System;
using System.Windows.Forms;
using System.Xml;

namespace fubPlugin
{
	/// <summary>
	/// CMouseGestureSettingForm の概要の説明です。
	/// </summary>
	public class CMouseGestureSettingForm : System.Windows.Forms.Form
	{
        /// <summary>
        /// Target slot for the next menu choice: 0 to 3 select the four assignment buttons and 4
        /// selects the gesture dialog. Click handlers set it before they show the menu, and
        /// MenuItem_Click reads it.
        /// </summary>
        int m_ClickedButton;
        private System.Windows.Forms.TabControl tabMouseGesture;
        private System.Windows.Forms.TabPage tpMouseAction;
        private System.Windows.Forms.TabPage tpMouseGesture;
        private System.Windows.Forms.TextBox txtMouseGestureSensitivity;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.Button btnUpdate;
        private System.Windows.Forms.ListView lvGestures;
        private System.Windows.Forms.ColumnHeader colGesture;
        private System.Windows.Forms.ColumnHeader colCommand;
        private System.Windows.Forms.Button btnDelete;
        private System.Windows.Forms.Label label22;
        private System.Windows.Forms.CheckBox chkUseMouseGesture;
        private System.Windows.Forms.Button btnXButton2;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.Button btnXButton1;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.Button btnRightClickWithLeftButton;
        private System.Windows.Forms.Button btnLeftClickWithRightButton;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.ComboBox cmbWheelWithRightButton;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.ContextMenu cmnCommand;
        private System.Windows.Forms.ComboBox cmbWheelWithAltKey;
        private System.Windows.Forms.Label label1;
        /// <summary>
        /// 必要なデザイナ変数です。
        /// </summary>
		private System.ComponentModel.Container components = null;

		public CMouseGestureSettingForm()
		{
            //
            // Windows フォーム デザイナ サポートに必要です。
            //
            InitializeComponent();
        }

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
				// The gesture dialog outlives this form, so its handler goes with the form.
				CGestureForm.Instance.AddGesture -= new System.ComponentModel.CancelEventHandler(this.OnAddGesture);
			}
			base.Dispose( disposing );
		}

        #region Windows フォーム デザイナで生成されたコード
        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.tabMouseGesture = new System.Windows.Forms.TabControl();
            this.tpMouseAction = new System.Windows.Forms.TabPage();
            this.cmbWheelWithAltKey = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnXButton2 = new System.Windows.Forms.Button();
            this.label20 = new System.Windows.Forms.Label();
            this.btnXButton1 = new System.Windows.Forms.Button();
            this.label19 = new System.Windows.Forms.Label();
            this.btnRightClickWithLeftButton = new System.Windows.Forms.Button();
            this.btnLeftClickWithRightButton = new System.Windows.Forms.Button();
            this.label18 = new System.Windows.Forms.Label();
            this.label15 = new System.Windows.Forms.Label();
            this.cmbWheelWithRightButton = new System.Windows.Forms.ComboBox();
            this.label14 = new System.Windows.Forms.Label();
            this.tpMouseGesture = new System.Windows.Forms.TabPage();
            this.txtMouseGestureSensitivity = new System.Windows.Forms.TextBox();
            this.btnAdd = new System.Windows.Forms.Button();
            this.btnUpdate = new System.Windows.Forms.Button();
            this.lvGestures = new System.Windows.Forms.ListView();
            this.colGesture = new System.Windows.Forms.ColumnHeader();
            this.colCommand = new System.Windows.Forms.ColumnHeader();
            this.btnDelete = new System.Windows.Forms.Button();
            this.label22 = new System.Windows.Forms.Label();
            this.chkUseMouseGesture = new System.Windows.Forms.CheckBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.cmnCommand = new System.Windows.Forms.ContextMenu();
            this.tabMouseGesture.SuspendLayout();
            this.tpMouseGesture.SuspendLayout();
            this.tpMouseAction.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabMouseGesture
            // 
            this.tabMouseGesture.Controls.Add(this.tpMouseGesture);
            this.tabMouseGesture.Controls.Add(this.tpMouseAction);
            this.tabMouseGesture.Location = new System.Drawing.Point(8, 8);
            this.tabMouseGesture.Name = "tabMouseGesture";
            this.tabMouseGesture.SelectedIndex = 0;
            this.tabMouseGesture.Size = new System.Drawing.Size(416, 328);
            this.tabMouseGesture.TabIndex = 0;
            // 
            // tpMouseAction
            // 
            this.tpMouseAction.Controls.Add(this.cmbWheelWithAltKey);
            this.tpMouseAction.Controls.Add(this.label1);
            this.tpMouseAction.Controls.Add(this.btnXButton2);
            this.tpMouseAction.Controls.Add(this.label20);
            this.tpMouseAction.Controls.Add(this.btnXButton1);
            this.tpMouseAction.Controls.Add(this.label19);
            this.tpMouseAction.Controls.Add(this.btnRightClickWithLeftButton);
            this.tpMouseAction.Controls.Add(this.btnLeftClickWithRightButton);
            this.tpMouseAction.Controls.Add(this.label18);
            this.tpMouseAction.Controls.Add(this.label15);
            this.tpMouseAction.Controls.Add(this.cmbWheelWithRightButton);
            this.tpMouseAction.Controls.Add(this.label14);
            this.tpMouseAction.Location = new System.Drawing.Point(4, 21);
            this.tpMouseAction.Name = "tpMouseAction";
            this.tpMouseAction.Size = new System.Drawing.Size(408, 303);
            this.tpMouseAction.TabIndex = 0;
            this.tpMouseAction.Text = "ボタン操作";
            // 
            // cmbWheelWithAltKey
            // 
            this.cmbWheelWithAltKey.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbWheelWithAltKey.Items.AddRange(new object[] {
                                                                    "何もしない",
                                                                    "タブの切り替え",
                                                                    "戻る／進む",
                                                                    "ズームイン／アウト",
                                                                    "ページ先頭／末尾にスクロール",
                                                                    "ページ内検索での移動"});
            this.cmbWheelWithAltKey.Location = new System.Drawing.Point(208, 136);
            this.cmbWheelWithAltKey.Name = "cmbWheelWithAltKey";
            this.cmbWheelWithAltKey.Size = new System.Drawing.Size(192, 20);
            this.cmbWheelWithAltKey.TabIndex = 11;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 136);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(184, 20);
            this.label1.TabIndex = 10;
            this.label1.Text = "Altを押しながらホイール回転で";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnXButton2
            // 
            this.btnXButton2.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnXButton2.Location = new System.Drawing.Point(208, 40);
            this.btnXButton2.Name = "btnXButton2";
            this.btnXButton2.Size = new System.Drawing.Size(192, 20);
            this.btnXButton2.TabIndex = 3;
            this.btnXButton2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnXButton2.Click += new System.EventHandler(this.btnXButton2_Click);
            // 
            // label20
            // 
            this.label20.Location = new System.Drawing.Point(16, 40);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(168, 20);
            this.label20.TabIndex = 2;
            this.label20.Text = "サイドボタン２をクリックで";
            this.label20.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnXButton1
            // 
            this.btnXButton1.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnXButton1.Location = new System.Drawing.Point(208, 16);
            this.btnXButton1.Name = "btnXButton1";
            this.btnXButton1.Size = new System.Drawing.Size(192, 20);
            this.btnXButton1.TabIndex = 1;
            this.btnXButton1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnXButton1.Click += new System.EventHandler(this.btnXButton1_Click);
            // 
            // label19
            // 
            this.label19.Location = new System.Drawing.Point(16, 16);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(168, 20);
            this.label19.TabIndex = 0;
            this.label19.Text = "サイドボタン１をクリックで";
            this.label19.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnRightClickWithLeftButton
            // 
            this.btnRightClickWithLeftButton.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnRightClickWithLeftButton.Location = new System.Drawing.Point(208, 88);
            this.btnRightClickWithLeftButton.Name = "btnRightClickWithLeftButton";
            this.btnRightClickWithLeftButton.Size = new System.Drawing.Size(192, 20);
            this.btnRightClickWithLeftButton.TabIndex = 7;
            this.btnRightClickWithLeftButton.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnRightClickWithLeftButton.Click += new System.EventHandler(this.btnRightClickWithLeftButton_Click);
            // 
            // btnLeftClickWithRightButton
            // 
            this.btnLeftClickWithRightButton.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnLeftClickWithRightButton.Location = new System.Drawing.Point(208, 64);
            this.btnLeftClickWithRightButton.Name = "btnLeftClickWithRightButton";
            this.btnLeftClickWithRightButton.Size = new System.Drawing.Size(192, 20);
            this.btnLeftClickWithRightButton.TabIndex = 5;
            this.btnLeftClickWithRightButton.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnLeftClickWithRightButton.Click += new System.EventHandler(this.btnLeftClickWithRightButton_Click);
            // 
            // label18
            // 
            this.label18.Location = new System.Drawing.Point(16, 64);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(168, 20);
            this.label18.TabIndex = 4;
            this.label18.Text = "右ボタンを押しながら左クリックで";
            this.label18.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label15
            // 
            this.label15.Location = new System.Drawing.Point(16, 88);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(168, 20);
            this.label15.TabIndex = 6;
            this.label15.Text = "左ボタンを押しながら右クリックで";
            this.label15.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cmbWheelWithRightButton
            // 
            this.cmbWheelWithRightButton.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbWheelWithRightButton.Items.AddRange(new object[] {
                                                                         "何もしない",
                                                                         "タブの切り替え",
                                                                         "戻る／進む",
                                                                         "ズームイン／アウト",
                                                                         "ページ先頭／末尾にスクロール",
                                                                         "ページ内検索での移動"});
            this.cmbWheelWithRightButton.Location = new System.Drawing.Point(208, 112);
            this.cmbWheelWithRightButton.Name = "cmbWheelWithRightButton";
            this.cmbWheelWithRightButton.Size = new System.Drawing.Size(192, 20);
            this.cmbWheelWithRightButton.TabIndex = 9;
            // 
            // label14
            // 
            this.label14.Location = new System.Drawing.Point(16, 112);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(184, 20);
            this.label14.TabIndex = 8;
            this.label14.Text = "右ボタンを押しながらホイール回転で";
            this.label14.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // tpMouseGesture
            // 
            this.tpMouseGesture.Controls.Add(this.txtMouseGestureSensitivity);
            this.tpMouseGesture.Controls.Add(this.btnAdd);
            this.tpMouseGesture.Controls.Add(this.btnUpdate);
            this.tpMouseGesture.Controls.Add(this.lvGestures);
            this.tpMouseGesture.Controls.Add(this.btnDelete);
            this.tpMouseGesture.Controls.Add(this.label22);
            this.tpMouseGesture.Controls.Add(this.chkUseMouseGesture);
            this.tpMouseGesture.Location = new System.Drawing.Point(4, 21);
            this.tpMouseGesture.Name = "tpMouseGesture";
            this.tpMouseGesture.Size = new System.Drawing.Size(408, 303);
            this.tpMouseGesture.TabIndex = 1;
            this.tpMouseGesture.Text = "マウスジェスチャー";
            // 
            // txtMouseGestureSensitivity
            // 
            this.txtMouseGestureSensitivity.Location = new System.Drawing.Point(176, 36);
            this.txtMouseGestureSensitivity.MaxLength = 3;
            this.txtMouseGestureSensitivity.Name = "txtMouseGestureSensitivity";
            this.txtMouseGestureSensitivity.Size = new System.Drawing.Size(40, 19);
            this.txtMouseGestureSensitivity.TabIndex = 2;
            this.txtMouseGestureSensitivity.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.txtMouseGestureSensitivity.Validating += new System.ComponentModel.CancelEventHandler(this.txtMouseGestureSensitivity_Validating);
            // 
            // btnAdd
            // 
            this.btnAdd.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnAdd.Location = new System.Drawing.Point(184, 272);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(64, 24);
            this.btnAdd.TabIndex = 4;
            this.btnAdd.Text = "新規(&A)";
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // btnUpdate
            // 
            this.btnUpdate.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnUpdate.Location = new System.Drawing.Point(256, 272);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new System.Drawing.Size(64, 24);
            this.btnUpdate.TabIndex = 5;
            this.btnUpdate.Text = "変更(&R)";
            this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
            // 
            // lvGestures
            // 
            this.lvGestures.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                                                                                         this.colGesture,
                                                                                         this.colCommand});
            this.lvGestures.FullRowSelect = true;
            this.lvGestures.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvGestures.HideSelection = false;
            this.lvGestures.LabelWrap = false;
            this.lvGestures.Location = new System.Drawing.Point(16, 64);
            this.lvGestures.MultiSelect = false;
            this.lvGestures.Name = "lvGestures";
            this.lvGestures.Size = new System.Drawing.Size(376, 200);
            this.lvGestures.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.lvGestures.TabIndex = 3;
            this.lvGestures.UseCompatibleStateImageBehavior = false;
            this.lvGestures.View = System.Windows.Forms.View.Details;
            // 
            // colGesture
            // 
            this.colGesture.Text = "ジェスチャー";
            this.colGesture.Width = 150;
            // 
            // colCommand
            // 
            this.colCommand.Text = "コマンド";
            this.colCommand.Width = 220;
            // 
            // btnDelete
            // 
            this.btnDelete.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnDelete.Location = new System.Drawing.Point(328, 272);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(64, 24);
            this.btnDelete.TabIndex = 6;
            this.btnDelete.Text = "削除(&D)";
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // label22
            // 
            this.label22.Location = new System.Drawing.Point(16, 40);
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size(160, 16);
            this.label22.TabIndex = 1;
            this.label22.Text = "ジェスチャー認識距離（10-100）";
            // 
            // chkUseMouseGesture
            // 
            this.chkUseMouseGesture.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.chkUseMouseGesture.Location = new System.Drawing.Point(16, 16);
            this.chkUseMouseGesture.Name = "chkUseMouseGesture";
            this.chkUseMouseGesture.Size = new System.Drawing.Size(304, 16);
            this.chkUseMouseGesture.TabIndex = 0;
            this.chkUseMouseGesture.Text = "マウスジェスチャーを使用する";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnCancel.Location = new System.Drawing.Point(344, 344);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(80, 24);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "キャンセル";
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnOK.Location = new System.Drawing.Point(256, 344);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(80, 24);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            // 
            // CMouseGestureSettingForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(434, 375);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.tabMouseGesture);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CMouseGestureSettingForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "マウスジェスチャーの設定";
            this.tabMouseGesture.ResumeLayout(false);
            this.tpMouseGesture.ResumeLayout(false);
            this.tpMouseGesture.PerformLayout();
            this.tpMouseAction.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Get builds a new MouseGestureOption from the current control state, and set fills the
        /// controls from one, so the value round-trips through the UI rather than through a stored
        /// field.
        /// </summary>
        public MouseGestureOption option
		{
			get
			{
                MouseGestureOption MAOption = new MouseGestureOption();

                // ToString is called on every button Tag, so each Tag must already be filled by
                // the setter or by a menu choice before the getter is read.
                MAOption.XButton1Tag = btnXButton1.Tag.ToString();
                MAOption.XButton1Text = btnXButton1.Text;
                MAOption.XButton2Tag = btnXButton2.Tag.ToString();
                MAOption.XButton2Text = btnXButton2.Text;
                MAOption.LeftClickWithRightButtonTag = btnLeftClickWithRightButton.Tag.ToString();
                MAOption.LeftClickWithRightButtonText = btnLeftClickWithRightButton.Text;
                MAOption.RightClickWithLeftButtonTag = btnRightClickWithLeftButton.Tag.ToString();
                MAOption.RightClickWithLeftButtonText = btnRightClickWithLeftButton.Text;
                // SelectedIndex is -1 when nothing is chosen; otherwise it is 0 to 5, matching the
                // six entries of each combo box.
                MAOption.WheelWithRightButton = cmbWheelWithRightButton.SelectedIndex;
                MAOption.WheelWithAltKey = cmbWheelWithAltKey.SelectedIndex;
                MAOption.UseMouseGesture = chkUseMouseGesture.Checked;
                // Convert.ToInt32 throws on non-numeric text; the Validating handler keeps the box
                // to a number from 10 to 100 once focus leaves it.
                MAOption.MouseGestureSensitivity = Convert.ToInt32(txtMouseGestureSensitivity.Text);
                // The array follows the list view's item order, which is its ascending sort order
                // rather than the order in which the rows were added.
                MAOption.MouseGestures = new MouseGestureInfo[lvGestures.Items.Count];
                for(int i = 0; i < lvGestures.Items.Count; i++) {
                    MAOption.MouseGestures[i] = new MouseGestureInfo();
                    // Turns the displayed arrows back into stored digits, for example "↑→↓"
                    // becomes "862".
                    MAOption.MouseGestures[i].Command = lvGestures.Items[i].SubItems[0].Text.Replace("↑", "8").Replace("↓", "2").Replace("←", "4").Replace("→", "6");
                    MAOption.MouseGestures[i].Text = lvGestures.Items[i].SubItems[1].Text;
                    MAOption.MouseGestures[i].Tag = lvGestures.Items[i].Tag.ToString();
                }
                return MAOption;
			}
			set
			{
                btnXButton1.Tag = value.XButton1Tag;
                btnXButton1.Text = value.XButton1Text;
                btnXButton2.Tag = value.XButton2Tag;
                btnXButton2.Text = value.XButton2Text;
                btnLeftClickWithRightButton.Tag = value.LeftClickWithRightButtonTag;
                btnLeftClickWithRightButton.Text = value.LeftClickWithRightButtonText;
                btnRightClickWithLeftButton.Tag = value.RightClickWithLeftButtonTag;
                btnRightClickWithLeftButton.Text = value.RightClickWithLeftButtonText;
                // Setting an index outside -1 to 5 throws ArgumentOutOfRangeException, because
                // each combo box has six items.
                cmbWheelWithRightButton.SelectedIndex = value.WheelWithRightButton;
                cmbWheelWithAltKey.SelectedIndex = value.WheelWithAltKey;
                chkUseMouseGesture.Checked = value.UseMouseGesture;
                txtMouseGestureSensitivity.Text = value.MouseGestureSensitivity.ToString();

                // Clearing first makes each assignment replace the list instead of appending to
                // it; a null MouseGestures leaves it empty.
                lvGestures.Items.Clear();
                if(value.MouseGestures != null) {
                    for(int i = 0; i < value.MouseGestures.Length; i++) {
                        // Turns stored digits into arrows, for example "42" becomes "←↓"; any
                        // other character passes through unchanged.
                        string strCommand = value.MouseGestures[i].Command.Replace("8", "↑").Replace("2", "↓").Replace("4", "←").Replace("6", "→");
                        ListViewItem lvi = new ListViewItem(new string[]{strCommand, value.MouseGestures[i].Text});
                        lvi.Tag = value.MouseGestures[i].Tag;
                        lvGestures.Items.Add(lvi);
                    }
                }
			}
		}

        //////////////////////////////////////////////////////////////////////////////
        //メニュー定義ファイルの読み込み
        public void LoadMenu(string ConfigFilePath)
        {

            //設定フォルダのmenu.xmlを開く
            //見つからなかったら、アプリケーションのフォルダのmenu.defaultを開く
            string strXMLFileName = ConfigFilePath + "\\menu.xml";
            // The user's menu.xml takes priority, and the default file is only a fallback when it
            // does not exist.
            if(System.IO.File.Exists(strXMLFileName) == false)
            {
                strXMLFileName = Application.StartupPath + "\\menu.default";
                if (System.IO.File.Exists(strXMLFileName) == false)
                {
                    // With neither file present, the menu stays as the empty one made in
                    // InitializeComponent, CGestureForm is left untouched and AddGesture is not
                    // subscribed.
                    return;
                }
            }

            /////////////////////////////////////////////////////////
            //XMLファイルの読み込み
            XmlDocument xmldocTree = new XmlDocument();
            try
            {
                xmldocTree.Load(strXMLFileName);
            }
            catch (Exception e)
            {
                // A parse error leaves the same state as a missing file, after the warning is
                // shown.
                MessageBox.Show(this, "メニュー定義ファイルがブチ壊れてます\r\n" + e.Message,
                                        "警告", MessageBoxButtons.OK,
                                        MessageBoxIcon.Warning);
                return;
            }

            /////////////////////////////////////////////////////////
            //コンテキストメニューの作成
            cmnCommand = new ContextMenu();

            // Index 0 is the entry with an empty tag; MenuItem_Click treats that as clearing the
            // slot's text and tag.
            TagMenuItem tmi = new TagMenuItem("何もしない", "", new EventHandler(this.MenuItem_Click));
            cmnCommand.MenuItems.Add(tmi);

            XmlNode xmlnodeRoot = xmldocTree.DocumentElement;
            XmlNodeList Nodes = xmlnodeRoot.ChildNodes;
            TagMenuItem[] tmis = null;
            if (Nodes.Count > 0)
            {
                tmis = new TagMenuItem[Nodes.Count];
                for(int i = 0; i < Nodes.Count; i++)
                {
                    // Each top-level element becomes a menu item, and LoadMenuItem recurses into
                    // its children; null results are skipped.
                    tmis[i] = LoadMenuItem(Nodes[i]);
                    if (tmis[i] != null)
                    {
                        cmnCommand.MenuItems.Add(tmis[i]);
                    }
                } // End Of For
            }


            // A fixed submenu of six built-in commands is always appended after the file's items,
            // whatever the file contains.
            MenuItem mi = new MenuItem("その他");
            tmi = new TagMenuItem("ページ先頭に移動", "PageTop", new EventHandler(this.MenuItem_Click));
            mi.MenuItems.Add(tmi);
            tmi = new TagMenuItem("ページ末尾に移動", "PageBottom", new EventHandler(this.MenuItem_Click));
            mi.MenuItems.Add(tmi);
            tmi = new TagMenuItem("最小化", "MinimizeWindow", new EventHandler(this.MenuItem_Click));
            mi.MenuItems.Add(tmi);
            tmi = new TagMenuItem("お気に入りメニューの表示", "FavoritesMenu", new EventHandler(this.MenuItem_Click));
            mi.MenuItems.Add(tmi);
            tmi = new TagMenuItem("お気に入りメニューの表示（カーソル位置）", "FavoritesMenuCursorPoint", new EventHandler(this.MenuItem_Click));
            mi.MenuItems.Add(tmi);
            tmi = new TagMenuItem("リンクバーメニューの表示（カーソル位置）", "LinkbarMenuCursorPoint", new EventHandler(this.MenuItem_Click));
            mi.MenuItems.Add(tmi);

            cmnCommand.MenuItems.Add(mi);

            // Sharing the same menu object lets the gesture dialog use it too, and its choices
            // arrive in MenuItem_Click as slot 4.
            CGestureForm.Instance.cmnCommand = cmnCommand;
            // Each settings form subscribes once; Dispose removes the handler again.
            CGestureForm.Instance.AddGesture += new System.ComponentModel.CancelEventHandler(this.OnAddGesture);

        }

        /////////////////////////////////////////////////////////
        //コンテキストメニューの作成
        private TagMenuItem LoadMenuItem(XmlNode xmlelement)
        {
            // Recursion ends here for a null node.
            if (xmlelement == null)
            {
                return null;
            }
            
            TagMenuItem tmi;
            string strText = "";
            string strTag = "";

            XmlAttribute xmlAttr;
            xmlAttr = xmlelement.Attributes["Text"];
            if (xmlAttr != null) { strText = xmlAttr.InnerText; }

            //末尾の()を除く
            if (strText != null && strText != "")
            {
                // Drops everything from the last '(' onward, so "Save(&S)" becomes "Save"; a '('
                // at position 0 is kept because the test needs i greater than 0.
                int i = strText.LastIndexOf('(');
                if (0 < i)
                {
                    strText = strText.Substring(0, i);
                }
            }

            xmlAttr = xmlelement.Attributes["Tag"];
            if (xmlAttr != null) { strTag = xmlAttr.InnerText; }

            xmlAttr = xmlelement.Attributes["File"];
            // A File attribute is appended after a colon, so Tag "Open" with File "a.txt" becomes
            // "Open:a.txt", and with no Tag the result is ":a.txt".
            if (xmlAttr != null) { strTag = strTag + ":" + xmlAttr.InnerText; }

            // A "-" item is built from its text alone, with no tag and no click handler, and its
            // child nodes are not read.
            if ("-" == strText)
            {
                tmi = new TagMenuItem(strText);
            }
            else
            {
                tmi = new TagMenuItem(strText, strTag,
                                        new EventHandler(this.MenuItem_Click));

                // A FontSize item gets five fixed sub-items, from FontSize4 down to FontSize0,
                // ahead of any children from the file.
                if (strTag == "FontSize")
                {
                    TagMenuItem[] acmis = new TagMenuItem[5];
                    acmis[0] = new TagMenuItem("最大", "FontSize4",
                                                new System.EventHandler(this.MenuItem_Click));
                    acmis[1] = new TagMenuItem("大", "FontSize3",
                                                new System.EventHandler(this.MenuItem_Click));
                    acmis[2] = new TagMenuItem("中", "FontSize2",
                                                new System.EventHandler(this.MenuItem_Click));
                    acmis[3] = new TagMenuItem("小", "FontSize1",
                                                new System.EventHandler(this.MenuItem_Click));
                    acmis[4] = new TagMenuItem("最小", "FontSize0",
                                                new System.EventHandler(this.MenuItem_Click));
                    tmi.MenuItems.AddRange(acmis);
                }

                // Child nodes are loaded recursively into the new item, so the menu nests as deep
                // as the XML does.
                XmlNodeList Nodes = xmlelement.ChildNodes;
                TagMenuItem[] tmis = null;
                if (Nodes.Count > 0)
                {
                    tmis = new TagMenuItem[Nodes.Count];
                    for (int i = 0; i < Nodes.Count; i++)
                    {
                        tmis[i] = LoadMenuItem(Nodes[i]);
                        if (tmis[i] != null)
                        {
                            tmi.MenuItems.Add(tmis[i]);
                        }
                    } // End Of For
                }
            }

            return tmi;
        }

        /////////////////////////////////////////////////////////
        //メニュー項目のクリック
        private void MenuItem_Click(object sender, EventArgs e)
		{
			TagMenuItem tmi;
			string strText, strTag;

			// Click handlers are attached only to TagMenuItem instances, so the cast gives the
			// clicked item.
			tmi = sender as TagMenuItem;

            // A missing or empty tag clears both text and tag, so the target shows as unassigned
            // rather than showing the item's caption.
            if (tmi.Tag == null || "" == tmi.Tag.ToString())
            {
				strText = "";
				strTag = "";
			}
            else
            {
				strText = tmi.Text;
				strTag = tmi.Tag.ToString();
			}

            // Values outside 0 to 4 match no case, and the choice is dropped.
            switch(m_ClickedButton)
            {
            case 0:
                btnXButton1.Text = strText;
                btnXButton1.Tag = strTag;
                break;
            case 1:
                btnXButton2.Text = strText;
                btnXButton2.Tag = strTag;
                break;
            case 2:
                btnLeftClickWithRightButton.Text = strText;
                btnLeftClickWithRightButton.Tag = strTag;
                break;
            case 3:
                btnRightClickWithLeftButton.Text = strText;
                btnRightClickWithLeftButton.Tag = strTag;
                break;
            // Slot 4 writes into the gesture dialog instead of this form; its OK button is enabled
            // only when both a recorded gesture (lblCommand) and a command tag are present.
            case 4:
                CGestureForm.Instance.btnMouseGesture.Text = strText;
                CGestureForm.Instance.btnMouseGesture.Tag = strTag;
                if (CGestureForm.Instance.lblCommand.Text != null && "" != CGestureForm.Instance.lblCommand.Text
                    && strTag != null && "" != strTag)
                {
                    CGestureForm.Instance.btnOK.Enabled = true;
                }
                else
                {
                    CGestureForm.Instance.btnOK.Enabled = false;
                }
                break;
            }

        }//End of MenuItem_Click

        private void btnXButton1_Click(object sender, System.EventArgs e)
        {
            // The slot must be stored before Show so MenuItem_Click knows which button to update.
            m_ClickedButton = 0;
            if (0 < cmnCommand.MenuItems.Count)     // メニュー定義ファイルが読めなければ空。
                cmnCommand.MenuItems[0].Visible = true;
            // The menu opens just below the button's lower-left corner, in the button's own
            // coordinates.
            cmnCommand.Show(btnXButton1, new System.Drawing.Point(0, btnXButton1.Height));
        }

        private void btnXButton2_Click(object sender, System.EventArgs e)
        {
            m_ClickedButton = 1;
            if (0 < cmnCommand.MenuItems.Count)     // メニュー定義ファイルが読めなければ空。
                cmnCommand.MenuItems[0].Visible = true;
            cmnCommand.Show(btnXButton2, new System.Drawing.Point(0, btnXButton2.Height));
        }

        private void btnLeftClickWithRightButton_Click(object sender, System.EventArgs e)
        {
            m_ClickedButton = 2;
            if (0 < cmnCommand.MenuItems.Count)     // メニュー定義ファイルが読めなければ空。
                cmnCommand.MenuItems[0].Visible = true;
            cmnCommand.Show(btnLeftClickWithRightButton, new System.Drawing.Point(0, btnLeftClickWithRightButton.Height));
        }

        private void btnRightClickWithLeftButton_Click(object sender, System.EventArgs e)
        {
            m_ClickedButton = 3;
            if (0 < cmnCommand.MenuItems.Count)     // メニュー定義ファイルが読めなければ空。
                cmnCommand.MenuItems[0].Visible = true;
            cmnCommand.Show(btnRightClickWithLeftButton, new System.Drawing.Point(0, btnRightClickWithLeftButton.Height));
        }

        private void txtMouseGestureSensitivity_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A parse failure leaves l at 0, which the range check then rejects like any other
            // out-of-range value.
            int l = 0;
            try
            {
                l = Convert.ToInt32(txtMouseGestureSensitivity.Text);
            }
            catch
            {
            }

            // Cancelling keeps focus in the text box, for example "5" or "150" is refused while
            // "50" is accepted.
            if (l < 10 || 100 < l)
            {
                e.Cancel = true;
                return;
            }
            // An accepted value goes straight into the gesture dialog, before OK is pressed on
            // this form.
            CGestureForm.Instance.MouseGestureSensitivity = l;
        }

        private void btnAdd_Click(object sender, System.EventArgs e)
        {
            m_ClickedButton = 4;

            // The dialog is reset first so a new gesture does not start from the previous one; the
            // new row is added in OnAddGesture, not from the dialog's result here.
            CGestureForm.Instance.Reset();

            CGestureForm.Instance.ShowDialog(this);
        }

        private void btnUpdate_Click(object sender, System.EventArgs e)
        {
            // MultiSelect is off, so the count is 0 or 1, and with no selection nothing happens.
            if (1 == lvGestures.SelectedIndices.Count)
            {
                m_ClickedButton = 4;

                MouseGestureInfo mgi = new MouseGestureInfo();
                mgi.Tag = lvGestures.SelectedItems[0].Tag.ToString();
                mgi.Text = lvGestures.SelectedItems[0].SubItems[1].Text;
                // The dialog receives the stored digit form, so the arrows are converted back
                // before it is handed over.
                mgi.Command = lvGestures.SelectedItems[0].SubItems[0].Text.Replace("↑", "8").Replace("↓", "2").Replace("←", "4").Replace("→", "6");
                CGestureForm.Instance.Gesture = mgi;

                // Only an OK result writes the edited gesture, text and tag back into the selected
                // row.
                if (DialogResult.OK == CGestureForm.Instance.ShowDialog(this))
                {
                    lvGestures.SelectedItems[0].SubItems[0].Text = CGestureForm.Instance.Gesture.Command.Replace("8", "↑").Replace("2", "↓").Replace("4", "←").Replace("6", "→");
                    lvGestures.SelectedItems[0].SubItems[1].Text = CGestureForm.Instance.Gesture.Text;
                    lvGestures.SelectedItems[0].Tag = CGestureForm.Instance.Gesture.Tag;
                }
            }
		}

        private void btnDelete_Click(object sender, System.EventArgs e)
        {
            if (1 == lvGestures.SelectedIndices.Count)
            {
                // After the removal, the row that moved into the same index is selected, or the
                // new last row if the last was removed; for example, deleting index 2 of 3 rows
                // selects index 1.
                int index = lvGestures.SelectedIndices[0];
                lvGestures.Items.RemoveAt(index);
                if (0 < lvGestures.Items.Count)
                {
                    if (index < lvGestures.Items.Count)
                        lvGestures.Items[index].Selected = true;
                    else
                        lvGestures.Items[index - 1].Selected = true;
                }
            }
        }

        /// <summary>
        /// Handler for the gesture dialog's AddGesture event, which adds the dialog's current
        /// gesture as a new row unless the same arrow sequence is already listed.
        /// </summary>
        private void OnAddGesture(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A null gesture adds nothing and leaves e.Cancel unset.
            if (CGestureForm.Instance.Gesture == null)
            {
                return;
            }

            string c = CGestureForm.Instance.Gesture.Command.Replace("8", "↑").Replace("2", "↓").Replace("4", "←").Replace("6", "→");
            for (int i = 0; i < lvGestures.Items.Count; i++)
            {
                // Duplicates are matched on the arrow form in column 0, so "↑→" and "86" refer to
                // the same gesture; setting Cancel reports the rejection to the event's raiser.
                if (c == lvGestures.Items[i].SubItems[0].Text)
                {
                    e.Cancel = true;
                    return;
                }
            }

            ListViewItem lvi = new ListViewItem(new string[] { c, CGestureForm.Instance.Gesture.Text });
            lvi.Tag = CGestureForm.Instance.Gesture.Tag;
            // Ascending sorting places the new row in sort order rather than at the end.
            lvGestures.Items.Add(lvi);
        }

	}//End of public class CMouseGestureSettingForm : System.Windows.Forms.Form
}//End of namespace fubPlugin
