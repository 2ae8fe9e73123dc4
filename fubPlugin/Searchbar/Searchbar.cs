/*
 * A search toolbar plugin: a keyword box, a web-search button with an engine menu built from
 * search.xml, an optional highlight button, and up to ten keyword buttons. OnLoad copies a default
 * file if search.xml is missing, builds the menu through loadXML, restores options from
 * Searchbar.ini, and starts a watcher that calls loadXML again whenever the file is written. The
 * field engineIndex is shared state. Menu clicks, direct-search mode and reloads set it, and
 * WebSearch reads it to pick the Engine node whose URLs it fills in and opens as tabs. Typing
 * drives UpdateButtons and ButtonsEnable, and OnClosing writes the options back.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace fubPlugin
{
  /// <summary>
  /// 検索バーモジュール。
  /// </summary>
  public class Searchbar : PluginBase, IToolbar, IModule
  {
    #region 定数定義
    /// <summary>
    /// Number of keyword buttons built in the constructor; any words SplitKeyword returns beyond
    /// this count get no button.
    /// </summary>
    private const int MAX_KEYWORD_BUTTONS = 10;
    /// <summary>
    /// Number of attempts loadXML makes to read search.xml when Load throws an IOException; the
    /// last failed attempt shows a warning instead of retrying.
    /// </summary>
    private const int MAX_LOAD_RETRIES = 10;
    #endregion

    #region プライベートメンバ変数
    // エンジンメニュー項目のインデックス。
    private int engineIndex;

    // 検索定義XMLドキュメント。
    private XmlDocument searchDoc;

    // コマンドバー項目。
    private CommandBarItem mnDirectSearch;
    /// <summary>
    /// Option items shown under the engine menu's Options submenu. They are created in loadXML, so
    /// OnLoad must have run before OnClosing or any handler reads their Checked state.
    /// </summary>
    private CommandBarItem mnHighlight;
    private CommandBarItem mnKeyword;

    // ボタンの有効／無効状態。
    private bool _ButtonsEnable = false;
    #endregion

    #region メンバコントロール宣言
    // メインツールバー。
    private CommandBar tbSearch;
    // ツールバー項目：ウェブ検索ボタン。
    private CommandBarItem btnWebSearch;
    // ツールバー項目：ハイライトボタン。
    private CommandBarItem btnHighlight;
    // ツールバー項目：キーワードボタン。
    private CommandBarItem[] btnKeyword;
    // エンジンメニューポップアップ。
    private CommandBar cmdbarMenu;
    // 検索定義XML監視オブジェクト。
    private FileSystemWatcher fw;
    // メニュー画像リスト。
    private ImageList ilSearch;
    // コンテナ。
    private Panel pnlKeyword, pnlButtons;
    /// <summary>
    /// Sits between pnlKeyword and pnlButtons; dragging it changes pnlKeyword.Width, which
    /// OnClosing saves as KeywordBoxWidth.
    /// </summary>
    private Splitter spKeyword;
    // キーワードボックス。
    private ComboBox cmbKeyword;
    // イメージリストコンポーネント。
    private IContainer components;
    #endregion

    #region === 検索定義XMLファイルフォーマット ===
    // <?xml version="1.0" encoding="utf-8" ?> 
    // <!-- ################################################################### -->
    // <!-- #  WebSearch定義ファイル(サンプル)                                #  -->
    // <!-- # ~~~~                                                            #  -->
    // <!-- # Caption: [省略可] 表示名。省略時は「名称未設定」                #  -->
    // <!-- # Encode:  [省略可] 指定があればURLエンコードを行う               #  -->
    // <!-- # ~~~~                                                            #  -->
    // <!-- # $URL     :現在ブラウザで表示しているURL。                       #  -->
    // <!-- # {searchTerms} : 検索ワード一式。                                #  -->
    // <!-- # ~~~~                                                            #  -->
    // <!-- # 検索例:                                                         #  -->
    // <!-- # 「http://tools.search.yahoo.co.jp/suggest/proxy?query=」+$URL  #  -->
    // <!-- #              →[現在のURL]を検索                                 #  -->
    // <!-- # 「http://tools.search.yahoo.co.jp/suggest/proxy?query=」        #  -->
    // <!-- #                +{searchTerms}→[検索ワード]を検索               #  -->
    // <!-- # ~~~~                                                            #  -->
    // <!-- # 注意：文字化けする時はEncodeの設定を確認してください            #  -->
    // <!-- #                                                                 #  -->
    // <!-- ################################################################### -->
    // <Search>
    //   <Engine Caption="Wikipedia" Encode="EUC-JP"> 
    //     <Search>http://ja.wikipedia.org/wiki/</Search>
    //   </Engine>
    //    
    //   <Engine Caption="Yahoo!辞書"> 
    //     <Search>http://dic.search.yahoo.co.jp/search?ei=UTF-8&amp;p= </Search>
    //     <Search>http://dic.search.yahoo.co.jp/search?ei=UTF-8&amp;p=</Search>
    //   </Engine>
    // </Search>
    #endregion

    #region プラグイン登録メソッド
    public Searchbar()
    {
      // Must run first: ilSearch and pnlButtons, used just below, are created there.
      InitializeComponent();

      base.PluginName = "検索バー";

      // 各ツールバー項目を作成。
      this.tbSearch = new CommandBar();
      // Images 0, 1 and 2 of ilSearch are the web-search, highlight and keyword-button icons.
      this.btnWebSearch = new CommandBarItem(this.ilSearch.Images[0], btnWebSearch_Click);
      this.btnHighlight = new CommandBarItem(this.ilSearch.Images[1], btnHighlight_Click);
      // Starts disabled, matching _ButtonsEnable = false; the ButtonsEnable setter turns it on
      // once a splittable keyword is typed.
      this.btnHighlight.Enabled = false;
      // All keyword buttons are created once here; UpdateButtons only sets their text and adds
      // them to or removes them from tbSearch.Items.
      this.btnKeyword = new CommandBarItem[MAX_KEYWORD_BUTTONS];
      for (int i = 0; i < MAX_KEYWORD_BUTTONS; i++)
      {
        this.btnKeyword[i] = new CommandBarItem(this.ilSearch.Images[2], btnKeyword_Click);
      }

      // ウェブ検索だけは単独で使えるようにツールバーを分割。
      this.tbSearch.Items.Add(this.btnWebSearch);
      // Lets the whole control grow when the toolbar gets taller.
      this.tbSearch.Resize += new System.EventHandler(this.tbSearch_Resize);
      this.tbSearch.MouseDown += new System.Windows.Forms.MouseEventHandler(this.tbSearch_MouseDown);
      
      // The web-search button is always item 0 of tbSearch. The drop-down and right-click code
      // locate items by that index.
      this.pnlButtons.Controls.Add(this.tbSearch);

      // エンジンメニューを作成。
      this.cmdbarMenu = new CommandBar();
    }

    /// <summary>
    /// The watcher's events are switched off before it is disposed, so no Changed event reaches
    /// xmlfile_Changed during teardown.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
        if (fw != null)
        {
          fw.EnableRaisingEvents = false;
          fw.Dispose();
          fw = null;
        }
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Controls are added as pnlButtons, spKeyword, pnlKeyword. WinForms docks later-added controls
    /// first, so the keyword panel takes the left edge, the splitter follows it, and pnlButtons
    /// fills the rest.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Searchbar));
      this.ilSearch = new ImageList(this.components);
      this.pnlKeyword = new System.Windows.Forms.Panel();
      this.cmbKeyword = new System.Windows.Forms.ComboBox();
      this.spKeyword = new System.Windows.Forms.Splitter();
      this.pnlButtons = new System.Windows.Forms.Panel();
      this.pnlKeyword.SuspendLayout();
      this.SuspendLayout();
      // 
      // ilSearch
      // 
      this.ilSearch.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilSearch.ImageStream")));
      this.ilSearch.TransparentColor = System.Drawing.Color.Magenta;
      this.ilSearch.Images.SetKeyName(0, "SearchWebHS.png");
      this.ilSearch.Images.SetKeyName(1, "");
      this.ilSearch.Images.SetKeyName(2, "");
      // 
      // pnlKeyword
      // 
      this.pnlKeyword.BackColor = System.Drawing.Color.Transparent;
      this.pnlKeyword.Controls.Add(this.cmbKeyword);
      this.pnlKeyword.Dock = System.Windows.Forms.DockStyle.Left;
      this.pnlKeyword.Location = new System.Drawing.Point(0, 0);
      this.pnlKeyword.Name = "pnlKeyword";
      this.pnlKeyword.Size = new System.Drawing.Size(160, 22);
      this.pnlKeyword.TabIndex = 2;
      this.pnlKeyword.Resize += new System.EventHandler(this.pnlKeyword_Resize);
      // 
      // cmbKeyword
      // 
      this.cmbKeyword.AllowDrop = true;
      this.cmbKeyword.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.cmbKeyword.Location = new System.Drawing.Point(0, 1);
      this.cmbKeyword.Name = "cmbKeyword";
      this.cmbKeyword.Size = new System.Drawing.Size(160, 20);
      this.cmbKeyword.TabIndex = 0;
      this.cmbKeyword.TabStop = false;
      this.cmbKeyword.DragDrop += new System.Windows.Forms.DragEventHandler(this.cmbKeyword_DragDrop);
      this.cmbKeyword.DragLeave += new System.EventHandler(this.cmbKeyword_DragLeave);
      this.cmbKeyword.TextChanged += new System.EventHandler(this.cmbKeyword_TextChanged);
      this.cmbKeyword.DragOver += new System.Windows.Forms.DragEventHandler(this.cmbKeyword_DragOver);
      // 
      // spKeyword
      // 
      this.spKeyword.Location = new System.Drawing.Point(160, 0);
      this.spKeyword.Name = "spKeyword";
      this.spKeyword.Size = new System.Drawing.Size(3, 22);
      this.spKeyword.TabIndex = 3;
      this.spKeyword.TabStop = false;
      // 
      // pnlButtons
      // 
      this.pnlButtons.BackColor = System.Drawing.Color.Transparent;
      this.pnlButtons.Dock = System.Windows.Forms.DockStyle.Fill;
      this.pnlButtons.Location = new System.Drawing.Point(163, 0);
      this.pnlButtons.Name = "pnlButtons";
      this.pnlButtons.Size = new System.Drawing.Size(165, 22);
      this.pnlButtons.TabIndex = 4;
      // 
      // Searchbar
      // 
      this.Controls.Add(this.pnlButtons);
      this.Controls.Add(this.spKeyword);
      this.Controls.Add(this.pnlKeyword);
      this.Name = "Searchbar";
      this.Size = new System.Drawing.Size(328, 22);
      this.pnlKeyword.ResumeLayout(false);
      this.ResumeLayout(false);

    }

    /// <summary>
    /// The base background is painted first, and the themed rebar band is drawn over it, so the bar
    /// blends with a rebar host.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs pevent)
    {
      base.OnPaintBackground(pevent);
      VisualStyleAPI.DrawRebarBackground(this.Handle, pevent.Graphics, pevent.ClipRectangle, VisualStyleAPI.ThemeRebarParts.RP_BAND);
    }
    #endregion

    #region プラグインメッセージ受信メソッド
    /// <summary>
    /// プラグインロード時に呼ばれるメソッド。
    /// </summary>
    public override void OnLoad()
    {
      // Both search.xml and Searchbar.ini live in the plugin's config folder.
      string xmlfile = (this.GetConfigPath() + @"\search.xml");

      // search.xmlファイルがなければ作成。
      if (!System.IO.File.Exists(xmlfile))
      {
        // On first run the shipped search.default beside the executable becomes the user's
        // editable search.xml.
        System.IO.File.Copy(Application.StartupPath + @"\search.default", xmlfile);
      }
      // reload is false only here, so the DropDown handler is attached exactly once.
      loadXML(xmlfile, false);

      // ダイレクト検索状態を読み込み。
      int directSearch = this.GetProfileInt("Setting", "DirectSearch", 0, (this.GetConfigPath() + @"\Searchbar.ini"));
      // In direct-search mode, choosing a menu item searches at once. The button shows no engine
      // name, and engine 0 is preselected.
      if (0 < directSearch)
      {
        mnDirectSearch.Checked = true;
        btnWebSearch.Text     = "\0";   // 名無しだと縮むので空文字にはしない。
        engineIndex           = 0;      // ダイレクトサーチの時は全て「0」で実行。
        // search.xml could not be read, so there is no engine to check.
        if (0 < cmdbarMenu.Items.Count)
        {
          cmdbarMenu.Items[engineIndex].Checked = true;
        }
      }
      else
      {
        // 最後に選択したエンジンを呼び出して、選択状態にしておく。
        engineIndex = this.GetProfileInt("Setting", "EngineIndex", 0, (this.GetConfigPath() + @"\Searchbar.ini"));
        // The null test short-circuits before DocumentElement is read. loadXML has already removed
        // non-element children, so the count equals the number of engines. Example: a saved index
        // of 5 with 3 engines becomes 0.
        if (engineIndex < 0              // エンジンIndexがマイナスになっていれば修正。
          || searchDoc == null || searchDoc.DocumentElement.ChildNodes.Count <= engineIndex)  // エンジンが減っていたら先頭へ。
        {
          engineIndex = 0;
        }
        // search.xmlにエンジンが登録されているか確認しておく。
        if (engineIndex < cmdbarMenu.Items.Count && 1 < cmdbarMenu.Items.Count)
        {
          cmdbarMenu.Items[engineIndex].Checked = true;
          btnWebSearch.Text = cmdbarMenu.Items[engineIndex].Text;
        }
      }

      // Defaults to 1, so the highlight button is shown unless a 0 was saved.
      int highlight = this.GetProfileInt("Setting", "HighlightVisible", 1, (this.GetConfigPath() + @"\Searchbar.ini"));
      mnHighlight.Checked = (0 < highlight);
      if (mnHighlight.Checked)
      {
        // ハイライトボタンをツールバーへ登録。
        this.tbSearch.Items.Add(this.btnHighlight);
      }
      
      int keyword = this.GetProfileInt("Setting", "KeywordVisible", 1, (this.GetConfigPath() + @"\Searchbar.ini"));
      mnKeyword.Checked = (0 < keyword);
      // 0 means no width was saved, so the designer width of 160 stays.
      int keywordWidth = this.GetProfileInt("Setting", "KeywordBoxWidth", 0, (this.GetConfigPath() + @"\Searchbar.ini"));
      if (0 < keywordWidth)
      {
        // 前回のサイズを適用。
        this.pnlKeyword.Width = keywordWidth;
      }

      // search.xml監視オブジェクト作成。
      this.fw = new System.IO.FileSystemWatcher(this.GetConfigPath(), "search.xml");
      // Only last-write changes trigger a reload.
      this.fw.NotifyFilter = System.IO.NotifyFilters.LastWrite;
      this.fw.Changed += new FileSystemEventHandler(xmlfile_Changed);
      // The reload rebuilds the menu and may show a message box, so it runs on the UI thread.
      this.fw.SynchronizingObject = this;
      // Enabled last, after the handler and the UI-thread marshalling are set up.
      this.fw.EnableRaisingEvents = true;
    }

    /// <summary>
    /// DoEvents first lets pending UI messages run. The reload then rebuilds the menu and keeps
    /// engineIndex when it is still in range.
    /// </summary>
    private void xmlfile_Changed(object sender, System.IO.FileSystemEventArgs e)
    {
      Application.DoEvents();
      loadXML((this.GetConfigPath() + @"\search.xml"), true);
    }

    /// <summary>
    /// Rebuilds cmdbarMenu from the file. When loading fails, searchDoc is left null and the menu
    /// is left empty, and WebSearch and OnLoad check for that.
    /// </summary>
    private void loadXML(string xmlfile, bool reload)
    {
      if (!reload)
      {
        // Skipped on reload so the handler is not added a second time, which would open the menu
        // once per handler.
        btnWebSearch.DropDown += new System.EventHandler(btnWebSearch_DropDown);
      }
      // The option items are created once and reused across reloads, so their checked state
      // survives an edit of search.xml. OnLoad and OnClosing use them whatever the file holds.
      if (this.mnDirectSearch == null)
      {
        this.mnDirectSearch = new CommandBarItem("メニュー選択時に直接検索する(&D)", mnDirectSearch_Click);
        this.mnHighlight    = new CommandBarItem("ハイライトボタンを表示(&H)", mnHighlight_Click);
        this.mnKeyword      = new CommandBarItem("キーワードボタンを表示(&K)", mnKeyword_Click);
      }
      // The menu is cleared before loading, so a failed reload leaves it empty rather than stale.
      this.cmdbarMenu.Items.Clear();
      searchDoc = new XmlDocument();

      // 読込中にエラーが発生しないか調べるために繰り返す。
      for (int i = 0; i < MAX_LOAD_RETRIES; i++)
      {
        try
        {
          searchDoc.Load(xmlfile);
        }
        catch (System.IO.IOException iostex)
        {
          if (MAX_LOAD_RETRIES - 1 <= i)
          {
            searchDoc = null;
            MessageBox.Show(this, "Web検索定義ファイルの読み込みに失敗しました\r\n\r\n" + iostex.Message, this.PluginName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
          }
          else if (5 <= i)
          {
            System.Threading.Thread.Sleep(500);
          }
          Application.DoEvents();   // 画面処理を挟む
          continue;
        }
        catch (Exception ex)
        {
          // Any other failure, such as malformed XML, is not retried.
          searchDoc = null;
          MessageBox.Show(this, "Web検索定義ファイルの読み込みに失敗しました\r\nXMLが間違っているか、仕様変更なのでご確認ください\r\n\r\n" + ex.Message, this.PluginName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
          return;
        }
        // Reached only after a successful Load.
        break;
      }

      // 検索定義XMLファイルを読み込んでメニュー項目を作成。
      XmlNodeList engines = searchDoc.DocumentElement.ChildNodes;
      // An empty root adds no items and leaves the button style and check marks unchanged.
      if (0 < engines.Count)
      {
        // Walking backward keeps RemoveChild from shifting unvisited nodes. Insert(0) then
        // restores document order. Example: for A, B, C, inserting C, then B, then A gives A, B,
        // C.
        for (int i = (engines.Count - 1); 0 <= i; i--)
        {
          // Non-element nodes such as comments have no attribute collection. Removing them keeps
          // each ChildNodes index equal to its menu index, which WebSearch relies on through
          // engineIndex.
          if (engines[i].Attributes == null)
          {
            searchDoc.DocumentElement.RemoveChild(engines[i]);
            continue;
          }
          XmlAttribute caption = engines[i].Attributes["Caption"];
          string title;
          if (caption == null)
          {
            title = "名称未設定";
          }
          else
          {
            title = caption.InnerText;
          }
          // Every engine item shares OnMenuItemClick, which finds its engine by the item's
          // position in the menu.
          CommandBarItem item = new CommandBarItem(title, this.OnMenuItemClick);
          this.cmdbarMenu.Items.Insert(0, item);
        }
        // With a single engine there is no drop-down and no Options submenu, so the three option
        // toggles cannot be reached.
        if (1 == this.cmdbarMenu.Items.Count)
        {
          // メニュー項目が単体なら、ツールメニューは不要。
          btnWebSearch.Style    = CommandBarItemStyle.Button;
        }
        else
        {
          // Several engines give a menu of engines + separator + Options; mnDirectSearch_Click
          // relies on that trailing pair of two items.
          btnWebSearch.Style    = CommandBarItemStyle.DropDown;
          CommandBarItem setting = new CommandBarItem("オプション");
          this.cmdbarMenu.Items.Add(new CommandBarItem(CommandBarItemStyle.Separator));
          this.cmdbarMenu.Items.Add(setting);
          setting.Items.Add(this.mnDirectSearch);
          setting.Items.Add(this.mnHighlight);
          setting.Items.Add(this.mnKeyword);
        }
        // This restores the check on the current engine after a reload. If the file shrank so that
        // the index is past the last engine, the first engine is chosen.
        if (engines.Count <= engineIndex)
        {
          engineIndex = 0;      // エンジンが減っていたら先頭へ。
          // Button text is refreshed only when the index was reset; otherwise it keeps showing the
          // current engine.
          btnWebSearch.Text = this.cmdbarMenu.Items[engineIndex].Text;
        }
        // The rebuilt items start unchecked, so the current engine is checked again here.
        this.cmdbarMenu.Items[engineIndex].Checked = true;
      }
    }

    /// <summary>
    /// プラグイン解放時に呼ばれるメソッド。
    /// </summary>
    public override void OnClosing()
    {
      // ダイレクト検索状態を保存。
      if (this.mnDirectSearch != null && this.mnDirectSearch.Checked)
      {
        // EngineIndex is saved only outside direct-search mode, so a direct-search session keeps
        // the index saved before it.
        this.WriteProfileString("Setting", "DirectSearch", "1", (this.GetConfigPath() + @"\Searchbar.ini"));
      }
      else
      {
        this.WriteProfileString("Setting", "DirectSearch", "0", (this.GetConfigPath() + @"\Searchbar.ini"));
        this.WriteProfileString("Setting", "EngineIndex", this.engineIndex.ToString(), (this.GetConfigPath() + @"\Searchbar.ini"));
      }

      // 「ハイライト」ボタン状態を保存。
      if (mnHighlight.Checked)
      {
        // Saved as 1 or 0, the form OnLoad reads back with GetProfileInt.
        this.WriteProfileString("Setting", "HighlightVisible", "1", (this.GetConfigPath() + @"\Searchbar.ini"));
      }
      else
      {
        this.WriteProfileString("Setting", "HighlightVisible", "0", (this.GetConfigPath() + @"\Searchbar.ini"));
      }

      // キーワードボタン表示状態を保存。
      if (mnKeyword.Checked)
      {
        this.WriteProfileString("Setting", "KeywordVisible", "1", (this.GetConfigPath() + @"\Searchbar.ini"));
      }
      else
      {
        this.WriteProfileString("Setting", "KeywordVisible", "0", (this.GetConfigPath() + @"\Searchbar.ini"));
      }

      // キーワードボックスのサイズを保存。
      this.WriteProfileString("Setting", "KeywordBoxWidth", pnlKeyword.Width.ToString(), (this.GetConfigPath() + @"\Searchbar.ini"));
    }

    /// <summary>
    /// プラグインパネルにフォーカスが与えられたときに呼ばれるメソッド。
    /// </summary>
    /// <returns>
    /// プラグインパネルがフォーカスを受け入れられたらtrue。
    /// 受け入れられないのであればfalseを返す。
    /// </returns>
    public override bool SetFocus()
    {
      // All text is selected so that typing replaces the previous keyword. Focus is always
      // accepted.
      this.cmbKeyword.Focus();
      this.cmbKeyword.SelectAll();
      return true;
    }

    /// <summary>
    /// 他モジュールから検索キーワードを渡されたときに呼ばれるメソッド。
    /// </summary>
    /// <param name="keyword">キーワード。</param>
    public override void SetKeyword(string keyword)
    {
      // The history keeps the newest keyword first with no duplicates. IndexOf finds only exact
      // matches.
      if (0 <= cmbKeyword.Items.IndexOf(keyword))
      {
        // 重複項目は削除する。
        cmbKeyword.Items.Remove(keyword);
      }
      // Mono's ComboBox empties the text when the selected item is removed, and setting the text
      // of an item only selects it, with no TextChanged, so the text is set between the two.
      this.cmbKeyword.Text = keyword;
      cmbKeyword.Items.Insert(0, keyword);
    }
    #endregion

    #region メソッド
    /// <summary>
    /// WEB検索処理。
    /// </summary>
    private void WebSearch()
    {
      // null after a failed load, so nothing is searched.
      if (this.searchDoc == null)
      {
        return;
      }

      string keyword = cmbKeyword.Text.Trim();
      // An empty keyword skips only the history update; the engine URLs are still built, with an
      // empty search word.
      if ("" != keyword)
      {
        if (0 <= cmbKeyword.Items.IndexOf(keyword))
        {
          // 重複項目は削除する。
          cmbKeyword.Items.Remove(keyword);
        }
        // Mono's ComboBox empties the text when the selected item is removed, and setting
        // SelectedIndex raises no TextChanged, so the text is set before the history has it again.
        cmbKeyword.Text = keyword;
        cmbKeyword.Items.Insert(0, keyword);
        // Selects the re-inserted first entry.
        cmbKeyword.SelectedIndex = 0;
      }

      // The current tab's URL is encoded for $URL templates, with spaces turned into '+'.
      string curPage = this.GetTabURL();
      string curPageEncode = this.EncodeKeyword(curPage).Replace(" ", "+");

      string searchWord;
      System.Collections.ArrayList urls = new System.Collections.ArrayList();

      // 選択されたメニューの項目を選択。
      XmlNode searchItems = searchDoc.DocumentElement.ChildNodes[this.engineIndex];

      // URLの配列に加えていく。
      if (0 < searchItems.ChildNodes.Count)
      {
        // Each child of the chosen Engine node is one URL template, and each template opens one
        // tab.
        for (int i = 0; i < searchItems.ChildNodes.Count; i++)
        {
          string url = searchItems.ChildNodes[i].InnerText;
          // When $URL occurs after the start of the template, the encoded page address goes in. No
          // Encode attribute applies to it.
          if (0 < url.IndexOf("$URL"))
          {
            // ブラウザに表示されているURLを直接検索する時の処理。
            urls.Add(url.Replace("$URL", curPageEncode));
          }
          else
          {
            // エンジンオブジェクトの属性を調べる。
            XmlAttribute encode = null;
            // A nested Engine child may carry its own Encode; otherwise the chosen Engine's Encode
            // is used. Example: with Encode="EUC-JP" the keyword is encoded in EUC-JP.
            if ("Engine" == searchItems.ChildNodes[i].Name)
            {
              encode = searchItems.ChildNodes[i].Attributes["Encode"];
            }
            else if ("Engine" == searchItems.Name)
            {
              encode = searchItems.Attributes["Encode"];
            }

            // 属性によってURLエンコードとコードページを指定。
            if (encode == null || "" == encode.InnerText)
            {
              // デフォルトのUTF-8でエンコード。
              searchWord = this.EncodeKeyword(keyword);
            }
            else
            {
              // Passes the named encoding to EncodeKeyword instead of the default.
              searchWord = this.EncodeKeyword(keyword, encode.InnerText);
            }

            if (0 < url.IndexOf("{searchTerms}"))
            {
              // URL上の{searchTerms}を検索ワードで置換する処理。
              urls.Add(url.Replace("{searchTerms}", searchWord));
            }
            else
            { 
              // {searchTerms}が存在しない時、検索ワードを末尾に付加する。(従来互換)
              urls.Add(url + searchWord);
            }
          }
        }
      }

      // 通常のWEB検索結果をキーワードハイライトさせる処理。
      this.SetPageSearchKeyword(keyword);

      // 配列のURLをタブで開く。
      this.OpenTabsForWebSearch(((string[])urls.ToArray(typeof(string))), keyword);
    }

    /// <summary>
    /// キーワードハイライト処理。
    /// </summary>
    private void Highlight()
    {
      // An empty keyword does nothing, even with Shift held.
      string keyword = cmbKeyword.Text.Trim();
      if ("" != keyword)
      {
        if ((ModifierKeys & Keys.Shift) == Keys.Shift)
        {
          // Shiftキーが押された状態なら「全ての検索キーワードハイライトを消す」。
          base.ClearHighlight();
          return;
        }
        base.HighlightKeyword(keyword);
      }
    }

    /// <summary>
    /// ドロップダウンが表示される直前に呼ばれるメソッド。
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void btnWebSearch_DropDown(object sender, System.EventArgs e)
    {
      // The web-search button is toolbar item 0, so its rectangle at index 0 places the engine
      // menu just below it.
      CommandBarItem item = sender as CommandBarItem;
      Rectangle rect = item.ItemRectangle(this.tbSearch.Handle, 0);
      System.Drawing.Point point = new System.Drawing.Point(rect.Left, rect.Bottom);
      tbSearch.TrackDropDownChild(this.tbSearch, point, cmdbarMenu.Items);
    }

    /// <summary>
    /// メインツールバーの「検索」ボタンクリック時。
    /// </summary>
    /// <param name="sender">使わない</param>
    /// <param name="e">使わない</param>
    private void btnWebSearch_Click(object sender, System.EventArgs e)
    {
      // Same rule as Enter in ProcessDialogKey: direct search always runs with engine 0.
      if (this.mnDirectSearch != null && this.mnDirectSearch.Checked)
      {
        // ダイレクト検索時は先頭のエンジンで検索する。
        engineIndex = 0;
      }
      
      // キーワード検索する処理。
      this.WebSearch();
    }

    /// <summary>
    /// メインツールバーの「ハイライト表示」ボタンクリック時。
    /// </summary>
    /// <param name="sender">使わない</param>
    /// <param name="e">使わない</param>
    private void btnHighlight_Click(object sender, System.EventArgs e)
    {
      this.Highlight();
    }

    /// <summary>
    /// メインツールバーのキーワードボタンクリック時。
    /// </summary>
    /// <param name="sender">クリックされたキーワードボタン</param>
    /// <param name="e">使わない</param>
    private void btnKeyword_Click(object sender, System.EventArgs e)
    {
      // The sender's text is the single word UpdateButtons put on that button.
      CommandBarItem item = sender as CommandBarItem;

      // Shiftキーが押された状態ならハイライトだけする。
      bool isNextSearch = !(((ModifierKeys & Keys.Shift) == Keys.Shift));
      this.PageSearch(item.Text, isNextSearch);

      return;
    }

    /// <summary>
    /// コントロール上でマウスが押されたときに呼ばれるメソッド。
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void tbSearch_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      // The loop finds the item under the cursor. Index 0, the web-search button, is ignored.
      // Index 1 clears all highlights, and higher indexes highlight that button's word without
      // jumping to a match.
      if (e.Button == MouseButtons.Right)
      {
        for (int i = 0; i < tbSearch.Items.Count; i++)
        {
          if (tbSearch.Items[i].ItemRectangle(this.tbSearch.Handle, i).Contains(e.X, e.Y))
          {
            if (1 == i)
            {
              base.ClearHighlight();
            }
            else if (1 < i)
            {
              base.PageSearch(tbSearch.Items[i].Text, false);
            }
            break;
          }
        }
      }
    }

    /// <summary>
    /// キーワードボタンの表示を更新。
    /// </summary>
    private void UpdateButtons()
    {
      // Empty or unsplittable text turns every button off. Otherwise, with keyword buttons shown,
      // words fill the buttons in order. Example: 3 words set buttons 0–2 and remove 3–9; 12 words
      // use only the first 10.
      string keyword = cmbKeyword.Text.Trim();
      if ("" == keyword)
      {
        // キーワードがなければ「すべて無効」状態。
        this.ButtonsEnable = false;
      }
      else
      {
        string[] Keywords = base.SplitKeyword(keyword);
        if (Keywords == null)
        {
          this.ButtonsEnable = false;
        }
        else
        {
          this.ButtonsEnable = true;
          // With keyword buttons hidden, enabling only turns on the highlight button.
          if (mnKeyword.Checked)
          {
            for (int i = 0; i < MAX_KEYWORD_BUTTONS; i++)
            {
              if (i < Keywords.Length)
              {
                this.btnKeyword[i].Text = Keywords[i];
                if (!this.tbSearch.Items.Contains(this.btnKeyword[i]))
                {
                  this.tbSearch.Items.Add(this.btnKeyword[i]);
                }
              }
              else
              {
                if (this.tbSearch.Items.Contains(this.btnKeyword[i]))
                {
                  this.tbSearch.Items.Remove(this.btnKeyword[i]);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// ボタンの有効／無効プロパティ。
    /// </summary>
    private bool ButtonsEnable
    {
      // Acts only when the state flips. Each flip strips every keyword button from the toolbar, so
      // callers that enable must re-add them, as UpdateButtons does right after.
      set
      {
        if (this._ButtonsEnable != value)
        {
          // ハイライトボタンの有効／無効を切り替える。
          this.btnHighlight.Enabled = this._ButtonsEnable = value;

          // キーワードボタンはいったん全てツールバーから外す。
          for (int i = 0; i < MAX_KEYWORD_BUTTONS; i++)
          {
            if (this.tbSearch.Items.Contains(btnKeyword[i]))
            {
              this.tbSearch.Items.Remove(btnKeyword[i]);
            }
          }
        }
      }
    }
    #endregion

    #region コントロールのイベントハンドラ
    /// <summary>
    /// コントロール上でキーが押されたときに呼ばれるメソッド。
    /// </summary>
    /// <param name="keyData">キー情報。</param>
    /// <returns> メッセージを処理した場合はtrue。そうでなければfalse。</returns>
    protected override bool ProcessDialogKey(Keys keyData)
    {
      // キーワードが空なら「すべて無効」状態。
      string keyword = cmbKeyword.Text.Trim();
      // An empty keyword disables the buttons and leaves the key to default handling.
      if ("" == keyword)
      {
        this.ButtonsEnable = false;
        return base.ProcessDialogKey(keyData);
      }

      // A keyword that cannot be split leaves the buttons off, as UpdateButtons does.
      this.ButtonsEnable = (null != base.SplitKeyword(keyword));
      Keys key = keyData & Keys.KeyCode;	// 修飾キーをとりのぞく
      // Enter is handled here and consumed; other keys fall through to the base.
      if (key == Keys.Return)
      {
        // Ctrl+Enter searches in the page, and Ctrl+Shift+Enter only highlights.
        if ((keyData & Keys.Control) == Keys.Control)
        {
          // Ctrlキーが押された状態ならページ内検索を実行。
          // Shiftキーが押された状態ならハイライトだけする。
          bool isNextSearch = !((keyData & Keys.Shift) == Keys.Shift);
          this.PageSearch(keyword, isNextSearch);
          return true;
        }

        // Plain Enter runs the web search, with engine 0 in direct-search mode.
        if (this.mnDirectSearch != null && this.mnDirectSearch.Checked)
        {
          // ダイレクト検索時は先頭のエンジンで検索する。
          engineIndex = 0;
        }

        // キーワード検索する処理。
        this.WebSearch();
        return true;
      }
      return base.ProcessDialogKey(keyData);
    }

    private void cmbKeyword_DragOver(object sender, System.Windows.Forms.DragEventArgs e)
    {
      // Only text drops are accepted. Ctrl collapses the selection so DragDrop appends; otherwise
      // everything is selected so DragDrop replaces.
      if (e.Data.GetDataPresent(DataFormats.Text))
      {
        e.Effect = DragDropEffects.Copy;
        if ((ModifierKeys & Keys.Control) == Keys.Control)
        {
          this.cmbKeyword.SelectionLength = 0;
        }
        else
        {
          this.cmbKeyword.SelectAll();
        }
      }
    }

    private void cmbKeyword_DragLeave(object sender, System.EventArgs e)
    {
      // Clears the selection that DragOver set.
      this.cmbKeyword.SelectionLength = 0;
    }

    private void cmbKeyword_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
    {
      if (e.Data.GetDataPresent(DataFormats.Text))
      {
        // No selection means append with a space. Example: "foo" plus a dropped "bar" gives "foo
        // bar".
        if (this.cmbKeyword.SelectionLength == 0)
        {
          this.cmbKeyword.Text += " " + (e.Data.GetData(DataFormats.Text) as string).Trim();
        }
        else
        {
          this.cmbKeyword.Text = (e.Data.GetData(DataFormats.Text) as string).Trim();
        }
      }
    }

    /// <summary>
    /// エンジンメニュー項目クリック時。
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnMenuItemClick(object sender, EventArgs e)
    {
      CommandBarItem item = sender as CommandBarItem;
      if (item == null) return;

      // ダイレクト検索中ならWEB検索を直接実行。
      if (this.mnDirectSearch != null && this.mnDirectSearch.Checked)
      {
        // In direct-search mode a click only searches with that engine; check marks and button
        // text stay unchanged.
        this.engineIndex = this.cmdbarMenu.Items.IndexOf(item);
        this.WebSearch();
        return;
      }

      // 他のメニュー項目を解除。
      for (int i = 0; i < cmdbarMenu.Items.Count; i++)
      {
        cmdbarMenu.Items[i].Checked = false;
      }
      // 選択されたメニュー項目にチェックを入れる。
      engineIndex = cmdbarMenu.Items.IndexOf(item);
      cmdbarMenu.Items[engineIndex].Checked = true;
      btnWebSearch.Text = cmdbarMenu.Items[engineIndex].Text;
    }

    private void pnlKeyword_Resize(object sender, System.EventArgs e)
    {
      // This centres the box vertically, rounding up. For example, a panel height of 23 with a box
      // height of 20 gives Top = 2.
      this.cmbKeyword.Top = (int)Math.Ceiling((decimal)(pnlKeyword.ClientSize.Height - cmbKeyword.Height)/2);
      // The box always fills the panel's width, so splitter drags resize it.
      this.cmbKeyword.Width = pnlKeyword.ClientSize.Width;
    }

    /// <summary>
    /// 「メニュー選択時に直接検索」の選択状態クリック時。
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void mnDirectSearch_Click(object sender, EventArgs e)
    {
      this.mnDirectSearch.Checked = !this.mnDirectSearch.Checked;
      if (this.mnDirectSearch.Checked)
      {
        this.btnWebSearch.Text = "\0";  // 名無しだと縮むので空文字にはしない。
      }
      else
      {
        // Leaving direct-search mode shows the first engine's name, matching the reset to engine 0
        // below.
        this.btnWebSearch.Text = this.cmdbarMenu.Items[0].Text;
      }
      
      // Count − 2 skips the separator and Options, leaving only engine items.
      for (int i = 0; i < (this.cmdbarMenu.Items.Count - 2); i++)
      {
        this.cmdbarMenu.Items[i].Checked = false;
      }

      // 検索エンジンを選択し直す。
      this.engineIndex = 0;
      // Both modes restart on the first engine.
      this.cmdbarMenu.Items[0].Checked = true;
    }

    /// <summary>
    /// 「ハイライトボタンを表示」の選択状態クリック時。
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void mnHighlight_Click(object sender, System.EventArgs e)
    {
      mnHighlight.Checked = !mnHighlight.Checked;
      // ボタン表示の切替。
      if (mnHighlight.Checked)
      {
        // The Contains checks keep the highlight button from being added twice or removed when
        // absent.
        if (!tbSearch.Items.Contains(btnHighlight))
        {
          this.tbSearch.Items.Add(this.btnHighlight);
        }
      }
      else
      {
        if (tbSearch.Items.Contains(btnHighlight))
        {
          this.tbSearch.Items.Remove(this.btnHighlight);
        }
      }
    }

    /// <summary>
    /// 「キーワードボタンを表示」の選択状態クリック時。
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void mnKeyword_Click(object sender, System.EventArgs e)
    {
      mnKeyword.Checked = !mnKeyword.Checked;
      if (mnKeyword.Checked)
      {
        // Re-showing rebuilds the buttons from the current text instead of restoring old ones.
        this.UpdateButtons();
      }
      else
      {
        // Hiding removes only the buttons; their text and the enabled state stay.
        for (int i = 0; i < MAX_KEYWORD_BUTTONS; i++)
        {
          if (tbSearch.Items.Contains(btnKeyword[i]))
          {
            this.tbSearch.Items.Remove(this.btnKeyword[i]);
          }
        }
      }
    }

    /// <summary>
    /// Every text change refreshes the buttons. A non-empty keyword is also handed to
    /// SetPageSearchKeyword first.
    /// </summary>
    private void cmbKeyword_TextChanged(object sender, System.EventArgs e)
    {
      //キーワードが入力されたか確認。
      string keyword = cmbKeyword.Text.Trim();
      if ("" != keyword)
      {
        this.SetPageSearchKeyword(keyword);
      }
      this.UpdateButtons();
    }

    /// <summary>
    /// ツールバーのリサイズ時。
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void tbSearch_Resize(object sender, System.EventArgs e)
    {
      // The control grows only when the toolbar exceeds the designer height of 22; it never
      // shrinks back.
      if (22 < tbSearch.Height)
      {
        this.Height = tbSearch.Height;
      }
    }

    /// <summary>
    /// キー入力によるコマンド実行。
    /// </summary>
    /// <param name="command"></param>
    public void Execute(string command)
    {
      string keyword = cmbKeyword.Text.Trim();
      // Commands are matched case-insensitively, and unknown ones are ignored.
      switch (command.ToLower())
      {
      case "focus":
        SetFocus();
        return;

      case "selectengine":
        // Positions the engine menu below item 0, as btnWebSearch_DropDown does.
        Rectangle rect = btnWebSearch.ItemRectangle(this.tbSearch.Handle, 0);
        Point p = new Point(rect.Left, rect.Bottom);
        tbSearch.TrackDropDownChild(this.tbSearch, p, cmdbarMenu.Items);
        break;

      case "highlight":
        // Calls HighlightKeyword directly with the trimmed text, without Highlight's empty check
        // and Shift handling.
        base.HighlightKeyword(keyword);
        break;

      case "clearhighlight":
        base.ClearHighlight();
        break;

      default:
        return;
      }
    }
    #endregion
  }
}
