/*
 * Provides a search toolbar control with a keyword combo box, a web-search button, a highlight
 * button and up to ten word buttons that run in-page searches. Editing the text registers the
 * page-search keyword and rebuilds the word buttons through UpdateButtons. Enter or the search
 * button appends the UTF-8 URL-encoded keyword to the configured engine prefix and opens the
 * result in a new tab. OnLoad reads the prefix and box width from Googlebar.ini, and OnClosing
 * writes the width back. When the active tab navigates on the engine's host, its q= value is
 * copied back into the box, which needs OnLoad to have set _engineuri first.
 */
using System;
using System.Text;
using System.Web;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace fubPlugin
{
	public class Googlebar : fubPlugin.PluginBase, fubPlugin.IToolbar, fubPlugin.ISyncActiveTab
	{
		/// <summary>
		/// Words past this count get no button.
		/// </summary>
		private const int MAX_KEYWORD_BUTTONS = 10;

		/// <summary>
		/// The keyword is appended straight to this prefix, so the prefix has to end with the query
		/// parameter name and '='.
		/// </summary>
		private string _url;
		/// <summary>
		/// Null until OnLoad runs.
		/// </summary>
		private Uri _engineuri;

		/// <summary>
		/// Cached so the ButtonsEnable setter only acts when the state actually changes.
		/// </summary>
		private bool _ButtonsEnable;

		private CommandBar tbSearch;
		private CommandBarItem btnWebSearch;
		private CommandBarItem btnHighlight;
		private CommandBarItem []btnKeyword;
		private System.Windows.Forms.ImageList ilSearch;
		private System.Windows.Forms.Panel pnlButtons;
		private System.Windows.Forms.Panel pnlKeyword;
		private System.Windows.Forms.ComboBox cmbKeyword;
		private System.Windows.Forms.Splitter spKeyword;
		private System.ComponentModel.IContainer components;

		public Googlebar()
		{
			// この呼び出しはデザイナで必要です。
			InitializeComponent();

			PluginName = "Googleバー";

			this.tbSearch = new CommandBar();

			this.btnWebSearch = new CommandBarItem(this.ilSearch.Images[0], new EventHandler(btnWebSearch_Click));
			this.btnHighlight = new CommandBarItem(this.ilSearch.Images[1], new EventHandler(btnHighlight_Click));
			this.btnHighlight.Enabled = false;
			// The word buttons are created once and then added to or removed from tbSearch as
			// needed, always after the two fixed buttons, so they sit at index 2 and above, which
			// tbSearch_MouseDown relies on.
			this.btnKeyword = new CommandBarItem[MAX_KEYWORD_BUTTONS];
			for(int i = 0; MAX_KEYWORD_BUTTONS > i; i++)
			{
				this.btnKeyword[i] = new CommandBarItem(this.ilSearch.Images[2], new EventHandler(btnKeyword_Click));
			}

			this.tbSearch.Items.Add(this.btnWebSearch);
			this.tbSearch.Items.Add(this.btnHighlight);

			this.tbSearch.Resize += new EventHandler(tbSearch_Resize);
			this.tbSearch.MouseDown += new MouseEventHandler(tbSearch_MouseDown);
			this.pnlButtons.Controls.Add(this.tbSearch);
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
			}
			base.Dispose( disposing );
		}

		#region コンポーネント デザイナ生成のコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container ();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager (typeof (Googlebar));
			this.pnlButtons = new System.Windows.Forms.Panel ();
			this.ilSearch = new System.Windows.Forms.ImageList (this.components);
			this.pnlKeyword = new System.Windows.Forms.Panel ();
			this.cmbKeyword = new System.Windows.Forms.ComboBox ();
			this.spKeyword = new System.Windows.Forms.Splitter ();
			this.pnlKeyword.SuspendLayout ();
			this.SuspendLayout ();
			// 
			// pnlButtons
			// 
			this.pnlButtons.BackColor = System.Drawing.Color.Transparent;
			this.pnlButtons.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlButtons.Location = new System.Drawing.Point (164, 0);
			this.pnlButtons.Name = "pnlButtons";
			this.pnlButtons.Size = new System.Drawing.Size (164, 22);
			this.pnlButtons.TabIndex = 1;
			// 
			// ilSearch
			// 
			this.ilSearch.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject ("ilSearch.ImageStream")));
			this.ilSearch.TransparentColor = System.Drawing.Color.Magenta;
			this.ilSearch.Images.SetKeyName (0, "SearchWebHS.png");
			this.ilSearch.Images.SetKeyName (1, "");
			this.ilSearch.Images.SetKeyName (2, "");
			// 
			// pnlKeyword
			// 
			this.pnlKeyword.BackColor = System.Drawing.Color.Transparent;
			this.pnlKeyword.Controls.Add (this.cmbKeyword);
			this.pnlKeyword.Dock = System.Windows.Forms.DockStyle.Left;
			this.pnlKeyword.Location = new System.Drawing.Point (0, 0);
			this.pnlKeyword.Name = "pnlKeyword";
			this.pnlKeyword.Size = new System.Drawing.Size (160, 22);
			this.pnlKeyword.TabIndex = 2;
			this.pnlKeyword.Resize += new System.EventHandler (this.pnlKeyword_Resize);
			// 
			// cmbKeyword
			// 
			this.cmbKeyword.AllowDrop = true;
			this.cmbKeyword.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.cmbKeyword.Location = new System.Drawing.Point (0, 1);
			this.cmbKeyword.Name = "cmbKeyword";
			this.cmbKeyword.Size = new System.Drawing.Size (160, 20);
			this.cmbKeyword.TabIndex = 0;
			this.cmbKeyword.TabStop = false;
			this.cmbKeyword.DragDrop += new System.Windows.Forms.DragEventHandler (this.cmbKeyword_DragDrop);
			this.cmbKeyword.DragLeave += new System.EventHandler (this.cmbKeyword_DragLeave);
			this.cmbKeyword.TextChanged += new System.EventHandler (this.cmbKeyword_TextChanged);
			this.cmbKeyword.DragOver += new System.Windows.Forms.DragEventHandler (this.cmbKeyword_DragOver);
			// 
			// spKeyword
			// 
			this.spKeyword.Location = new System.Drawing.Point (160, 0);
			this.spKeyword.Name = "spKeyword";
			this.spKeyword.Size = new System.Drawing.Size (4, 22);
			this.spKeyword.TabIndex = 3;
			this.spKeyword.TabStop = false;
			// 
			// Googlebar
			// 
			this.Controls.Add (this.pnlButtons);
			this.Controls.Add (this.spKeyword);
			this.Controls.Add (this.pnlKeyword);
			this.DoubleBuffered = true;
			this.Name = "Googlebar";
			this.Size = new System.Drawing.Size (328, 22);
			this.pnlKeyword.ResumeLayout (false);
			this.ResumeLayout (false);
		}
		#endregion

		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			base.OnPaintBackground(pevent);
			// Paints the themed rebar band behind the panels so the control blends into the host
			// toolbar.
			VisualStyleAPI.DrawRebarBackground(this.Handle, pevent.Graphics, pevent.ClipRectangle, VisualStyleAPI.ThemeRebarParts.RP_BAND);
		}

		/// <summary>
		/// プラグインがロードされた時に呼ばれる
		/// </summary>
		public override void OnLoad()
		{
			// 設定を復帰
			this._url = GetProfileString("Setting", "URL", GetConfigPath() + @"\Googlebar.ini");
			// A missing or empty setting falls back to the built-in engine prefix.
			if(""==this._url)
			{
				this._url = @"http://www.google.co.jp/search?hl=ja&lr=lang_ja&num=100&q=";
			}
			this._engineuri = new Uri(this._url);

			int width = GetProfileInt("Setting", "KeywordBoxWidth", 0, GetConfigPath() + @"\Googlebar.ini");
			// The default of 0, or any negative value, keeps the designer width of 160.
			if(0 < width)
			{
				this.pnlKeyword.Width = width;
			}
		}

		/// <summary>
		/// プラグインが解放される時に呼ばれる
		/// </summary>
		public override void OnClosing()
		{
			// 設定を保存
			WriteProfileString("Setting", "KeywordBoxWidth", this.pnlKeyword.Width.ToString(), GetConfigPath() + @"\Googlebar.ini");
		}

		/// <summary>
		/// ツールバーに自分をフォーカスする
		/// </summary>
		public override bool SetFocus()
		{
			cmbKeyword.Focus();
			cmbKeyword.SelectAll();

			return true;
		}

		/// <summary>
		/// ツールバーにキーワードを設定する
		/// </summary>
		public override void SetKeyword(string keyword)
		{
			// Removing an existing copy first keeps each keyword in the history only once and
			// moves it to the top.
			if(0 <= cmbKeyword.Items.IndexOf(keyword))
			{
				cmbKeyword.Items.Remove(keyword);
			}
			// Mono's ComboBox empties the text when the selected item is removed, and setting the text
			// of an item only selects it, with no TextChanged, so the text is set between the two.
			cmbKeyword.Text = keyword;
			cmbKeyword.Items.Insert(0, keyword);
		}

		private void WebSearch()
		{
			// A blank or all-space keyword does nothing. For example, "a b" produces _url + "a+b",
			// because UrlEncode turns spaces into '+'.
			string keyword = this.cmbKeyword.Text.Trim();

			if(""!=keyword)
			{
				// 履歴に追加する
				if(0 <= this.cmbKeyword.Items.IndexOf(keyword))
				{
					this.cmbKeyword.Items.Remove(keyword);
				}
				// Mono's ComboBox empties the text when the selected item is removed, and setting
				// SelectedIndex raises no TextChanged, so the text is set before the history has it again.
				this.cmbKeyword.Text = keyword;
				this.cmbKeyword.Items.Insert(0, keyword);
				this.cmbKeyword.SelectedIndex = 0;

				// WEB検索
				string url = this._url + HttpUtility.UrlEncode(keyword, Encoding.GetEncoding("utf-8"));

				// ページ内検索用に登録する
				SetPageSearchKeyword(keyword);

				// 新しいタブで開く
				OpenTab(url);
			}
		}

		private void Highlight()
		{
			string keyword = this.cmbKeyword.Text.Trim();

			// ハイライトを解除
			if(""==keyword)
			{
				ClearHighlight();
			}
			else
			{
				// SHIFTが押されいたらハイライトも解除
				if(Keys.Shift == (Control.ModifierKeys & Keys.Shift))
				{
					ClearHighlight();
				}
				else
				{
					HighlightKeyword(keyword);
				}
			}
		}

		#region イベント処理
		private void btnWebSearch_Click(object sender, EventArgs e)
		{
			WebSearch();
		}

		private void btnHighlight_Click(object sender, EventArgs e)
		{
			Highlight();
		}

		private void btnKeyword_Click(object sender, EventArgs e)
		{
			// The button's text is one split word; holding Shift passes false as the second
			// argument, the same as Ctrl+Shift+Enter in ProcessDialogKey.
			PageSearch((sender as CommandBarItem).Text, (Keys.Shift != (Control.ModifierKeys & Keys.Shift)));
		}

		private void tbSearch_MouseDown(object sender, MouseEventArgs e)
		{
			// 右ボタンであれば検索やハイライト解除を行う
			if(MouseButtons.Right == e.Button)
			{
				// どのボタン上にあるか
				for(int i = 0; i < this.tbSearch.Items.Count; i++)
				{
					// Hit-tests the toolbar items: index 0 (web search) ignores a right-click,
					// index 1 clears the highlight, and the word buttons at 2 and above search
					// without highlighting.
					if(this.tbSearch.Items[i].ItemRectangle(this.tbSearch.Handle, i).Contains(e.X, e.Y))
					{
						if(1 == i)
						{
							// ハイライトを解除
							ClearHighlight();
						}
						else if(1 < i)
						{
							// 検索を行う
							PageSearch(this.tbSearch.Items[i].Text, false);
						}

						break;
					}
				}
			}
		}

		private void UpdateButtons()
		{
			string keyword = this.cmbKeyword.Text.Trim();
			
			if(""==keyword)
			{
				// ボタン無効
				ButtonsEnable = false;
			}
			else
			{
				// キーワードを分割
				string[] keywords = SplitKeyword(keyword);

				if(null == keywords)
				{
					// 分割できなかったらボタン無効
					ButtonsEnable = false;
				}
				else
				{
					// ボタン有効
					ButtonsEnable = true;
					
					// キーワードボタン
					for(int i = 0; i < this.btnKeyword.Length; i++)
					{
						// For example, if "foo bar" splits into two words, buttons 0 and 1 get
						// those texts and are appended, and buttons 2 to 9 are taken off the
						// toolbar. If ButtonsEnable has just switched to true, its setter stripped
						// every button, so they are re-added in index order.
						if(i < keywords.Length)
						{
							this.btnKeyword[i].Text = keywords[i];

							// キーワードボタン表示に無ければ追加
							if(!this.tbSearch.Items.Contains(this.btnKeyword[i]))
							{
								this.tbSearch.Items.Add(this.btnKeyword[i]);
							}
						}
						else
						{
							// キーワードボタン表示にあったら消す
							if(this.tbSearch.Items.Contains(this.btnKeyword[i]))
							{
								this.tbSearch.Items.Remove(this.btnKeyword[i]);
							}
						}
					}
				}
			}
		}


		/// <summary>
		/// Write-only. On a change it toggles the highlight button and strips all word buttons;
		/// setting the current value again leaves the existing buttons alone.
		/// </summary>
		private bool ButtonsEnable
		{
			set
			{
				if(this._ButtonsEnable != value)
				{
					// ボタンの状態反映
					this.btnHighlight.Enabled = value;
					this._ButtonsEnable = value;

					for(int i = 0; i < this.btnKeyword.Length; i++)
					{
						// とりあえずボタンは削除
						if(this.tbSearch.Items.Contains(this.btnKeyword[i]))
						{
							this.tbSearch.Items.Remove(this.btnKeyword[i]);
						}
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// Ctrl+Enter runs a page search, Ctrl+Shift+Enter runs one without highlighting, and plain
		/// Enter runs a web search. Each returns true so the key is consumed; a blank box lets
		/// every key pass to the base class.
		/// </summary>
		protected override bool ProcessDialogKey(Keys keyData)
		{
			string keyword = cmbKeyword.Text.Trim();
			
			// キーワードがあるか
			if(""==keyword)
			{
				ButtonsEnable = false;
			}
			else
			{
				// This enables highlight when the keyword can be split, as UpdateButtons does, but
				// does not rebuild the keyword buttons; that happens in UpdateButtons on text change.
				ButtonsEnable = (null != SplitKeyword(keyword));

				Keys keyCode = keyData & Keys.KeyCode;
				if(Keys.Return == keyCode)
				{
					if(Keys.Control == (keyData & Keys.Control))
					{
						// CTRLが押されたらページ内検索(SHIFTも押されていたらハイライトなし)
						PageSearch(keyword, (Keys.Shift != (keyData & Keys.Shift)));
						return true;
					}
					else
					{
						// WEB検索
						WebSearch();
						return true;
					}
				}
			}
			
			return base.ProcessDialogKey(keyData);
		}

		private void cmbKeyword_DragOver(object sender, System.Windows.Forms.DragEventArgs e)
		{
			// 文字列ドロップ対応
			if(e.Data.GetDataPresent(DataFormats.Text))
			{
				// Ctrl clears the selection and anything else selects all. DragDrop reads that
				// selection to choose between appending and replacing.
				e.Effect = DragDropEffects.Copy;

				// CTRLキーが押されていたら末尾に追加するので選択を解除
				if(Keys.Control == (Control.ModifierKeys & Keys.Control))
				{
					this.cmbKeyword.SelectionLength = 0;
				}
				else
				{
					this.cmbKeyword.SelectAll();
				}
			}
		}

		/// <summary>
		/// Undoes the selection DragOver set up when the drag leaves without dropping.
		/// </summary>
		private void cmbKeyword_DragLeave(object sender, System.EventArgs e)
		{
			// 文字列ドロップ時に一時的に選択したテキストはここで解除
			this.cmbKeyword.SelectionLength = 0;
		}

		/// <summary>
		/// For example, dropping "foo" onto "bar" with Ctrl held gives "bar foo". Setting Text
		/// raises TextChanged, so the buttons follow. Appending to an empty box leaves a leading
		/// space, which the Trim calls in every reader ignore.
		/// </summary>
		private void cmbKeyword_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			// 文字列ドロップ対応
			if(e.Data.GetDataPresent(DataFormats.Text))
			{
				// 選択していなければ末尾に追加
				if(0 == this.cmbKeyword.SelectionLength)
				{
					// 末尾に追加
					this.cmbKeyword.Text += " " + ((e.Data.GetData(DataFormats.Text) as string).Trim());
				}
				else
				{
					// 選択していた場合は選択した箇所を置き換え
					this.cmbKeyword.Text = (e.Data.GetData(DataFormats.Text) as string).Trim();
				}
			}
		}

		/// <summary>
		/// Centres the box vertically, rounding up. For example, a client height of 25 with a box
		/// height of 20 gives ceil(2.5) = 3. The width follows the panel as the splitter is
		/// dragged.
		/// </summary>
		private void pnlKeyword_Resize(object sender, System.EventArgs e)
		{
			// 大きさが変わると上下中央に表示されないようなので再配置
			this.cmbKeyword.Top = (int)(System.Math.Ceiling((decimal)(this.pnlKeyword.ClientSize.Height - this.cmbKeyword.Height) / 2));
			this.cmbKeyword.Width = this.pnlKeyword.ClientSize.Width;
		}

		/// <summary>
		/// Typing, drops, SetKeyword and OnActiveTabNavigated all change Text, so each of them ends
		/// up here and refreshes the buttons.
		/// </summary>
		private void cmbKeyword_TextChanged(object sender, EventArgs e)
		{
			string keyword = cmbKeyword.Text.Trim();
			
			// キーワードがあるか
			if(""!=keyword)
			{
				// 検索・ハイライトを行う時のためにキーワードは登録しておく
				SetPageSearchKeyword(keyword);
			}

			UpdateButtons();
		}

		/// <summary>
		/// Only grows the control when the toolbar wraps taller than one 22-pixel row; it never
		/// shrinks it back.
		/// </summary>
		private void tbSearch_Resize(object sender, EventArgs e)
		{
			// 表示がツールバー以上の時はリサイズしておく
			if(22 < this.tbSearch.Height)
			{
				this.Height = this.tbSearch.Height;
			}
		}

		public void OnSelectedTabChange()
		{
		}

		public void OnActiveTabNavigated()
		{
			// Throws if the tab URL is not an absolute URI.
			Uri uri = new Uri(GetTabURL());
		
			// ドメインが一致するか
			if(this._engineuri.Host != uri.Host)
			{
				return;
			}

			// クエリを取得
			if(null == uri.Query)
			{
				return;
			}
			
			if(""==uri.Query)
			{
				return;
			}

			// パラメータを取得
			string url = HttpUtility.UrlDecode(uri.AbsoluteUri, Encoding.GetEncoding("utf-8"));
			string[] strArray = url.Split(new char[] {'&','?'});

			for(int i = 0; i < strArray.Length; i++)
			{
				if(strArray[i].StartsWith("q="))
				{
					// キーワード抜き出し
					cmbKeyword.Text = strArray[i].Substring(2);
					break;
				}
			}
		}
	}
}
