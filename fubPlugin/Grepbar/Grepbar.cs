/*
 * Provides a search panel that finds keywords in the HTML pages of browser tabs, highlights each
 * hit in the page and lists the hits with a short snippet. GrepStart picks an inclusive tab range
 * from the combo box and clears earlier results; Grep then splits the keyword and runs GrepFrame
 * once per word, which wraps each found text range in a span whose id carries a running counter
 * and recurses into child frames. Each row stores the tab ID, frame path and counter, so selecting
 * a row activates that tab and FrameSearch walks the frame path to select the matching span. The
 * combo index and the last keyword are read in OnLoad and written in OnClosing to Grepbar.ini.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace fubPlugin {
  /// <summary>
  /// Grepbar の概要の説明です。
  /// </summary>
  public class Grepbar : PluginBase, IExplorerbar {
    private CommandBar        tbGrep;
    private CommandBarItem    btnUp;
    private CommandBarItem    btnDown;
    private CommandBarItem    btnSearch;
    private CommandBarItem    btnClear;
    /// <summary>
    /// One tab ID is added per hit, so a tab with many hits appears many times, and ClearGrep calls
    /// ClearHighlight for every entry, duplicates included.
    /// </summary>
    private System.Collections.ArrayList _grepedList = new System.Collections.ArrayList();
    /// <summary>
    /// Set once in the constructor and read only by FixedHtmlBeforeFindText.
    /// </summary>
    private bool IE6;

    #region ColorsDefinition

    /// <summary>
    /// Highlight background colors chosen by keyword position: the first keyword gets the first
    /// color, and every keyword past the eighth reuses the last color.
    /// </summary>
    private readonly string[] Colors = {
      "#ffff66", "#a0ffff", "#99ff99","#ff9999", "#ff66ff", 
      "#66ffff", "#ff99ff", "#ffff99" };

    #endregion

    #region Constructor

    public Grepbar() {
      //
      // Windows フォーム デザイナ サポートに必要です。
      //
      InitializeComponent();

      PluginName = "Grep";

      txtGrep.GotFocus += new EventHandler(txtGrep_GotFocus);
      txtGrep.DoubleClick += new EventHandler(txtGrep_DoubleClick);

      tbGrep = new CommandBar();
      // Images 0 to 3 of ilGrep become the up, down, search and clear buttons, so the image list
      // must hold at least four images.
      btnUp = new CommandBarItem(ilGrep.Images[0], new EventHandler(btnUp_Click));
      btnDown = new CommandBarItem(ilGrep.Images[1],	new EventHandler(btnDown_Click));
      btnSearch = new CommandBarItem(ilGrep.Images[2], new EventHandler(btnSearch_Click));
      btnClear = new CommandBarItem(ilGrep.Images[3],	new EventHandler(btnClear_Click));
      tbGrep.Items.Add(btnUp);
      tbGrep.Items.Add(btnDown);
      tbGrep.Items.Add(btnSearch);
      tbGrep.Items.Add(btnClear);
      tbGrep.Resize += new EventHandler(tbGrep_Resize);
      pnlBtn.Controls.Add(tbGrep);

      // IE バージョンチェック
      Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer");
      try{
        // The empty default means a missing Version value gives false; only a version string
        // starting with "6" sets IE6.
        IE6 = ((string)key.GetValue("Version", "")).StartsWith("6");
        key.Close();
      }finally{
        if(key != null)key.Dispose();
      }
    }

    #endregion
	
    #region リソースの後始末
    /// <summary>
    /// 使用中のリソースをすべてクリーンアップします。
    /// </summary>
    protected override void Dispose( bool disposing ) {
      if( disposing ) {
        if(components != null) {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }
    #endregion
		
    #region Windows フォーム デザイナで生成されたコード

    private System.Windows.Forms.ImageList ilGrep;
    private System.Windows.Forms.ComboBox cmbGrepType;
    private System.Windows.Forms.TextBox txtGrep;
    private System.Windows.Forms.Panel pnlInput;
    private System.Windows.Forms.Panel pnlBtn;
    private System.Windows.Forms.Panel pnlList;
    private System.Windows.Forms.ListView lvGrep;
    private System.Windows.Forms.ColumnHeader colSort;
    private System.Windows.Forms.ColumnHeader col;
    private System.Windows.Forms.Label lbl;
    private System.Windows.Forms.Panel pnlOutput;
    private System.Windows.Forms.Label lblGrep;
    private System.ComponentModel.IContainer components;

    /// <summary>
    /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
    /// コード エディタで変更しないでください。
    /// </summary>
    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Grepbar));
      this.ilGrep = new System.Windows.Forms.ImageList(this.components);
      this.pnlInput = new System.Windows.Forms.Panel();
      this.txtGrep = new System.Windows.Forms.TextBox();
      this.lbl = new System.Windows.Forms.Label();
      this.cmbGrepType = new System.Windows.Forms.ComboBox();
      this.pnlBtn = new System.Windows.Forms.Panel();
      this.pnlList = new System.Windows.Forms.Panel();
      this.lvGrep = new System.Windows.Forms.ListView();
      this.colSort = new System.Windows.Forms.ColumnHeader();
      this.col = new System.Windows.Forms.ColumnHeader();
      this.pnlOutput = new System.Windows.Forms.Panel();
      this.lblGrep = new System.Windows.Forms.Label();
      this.pnlInput.SuspendLayout();
      this.pnlList.SuspendLayout();
      this.pnlOutput.SuspendLayout();
      this.SuspendLayout();
      // 
      // ilGrep
      // 
      this.ilGrep.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilGrep.ImageStream")));
      this.ilGrep.TransparentColor = System.Drawing.Color.Magenta;
      this.ilGrep.Images.SetKeyName(0, "");
      this.ilGrep.Images.SetKeyName(1, "");
      this.ilGrep.Images.SetKeyName(2, "");
      this.ilGrep.Images.SetKeyName(3, "");
      // 
      // pnlInput
      // 
      this.pnlInput.BackColor = System.Drawing.Color.Transparent;
      this.pnlInput.Controls.Add(this.txtGrep);
      this.pnlInput.Controls.Add(this.lbl);
      this.pnlInput.Controls.Add(this.cmbGrepType);
      this.pnlInput.Dock = System.Windows.Forms.DockStyle.Top;
      this.pnlInput.Location = new System.Drawing.Point(0, 0);
      this.pnlInput.Name = "pnlInput";
      this.pnlInput.Size = new System.Drawing.Size(184, 43);
      this.pnlInput.TabIndex = 0;
      // 
      // txtGrep
      // 
      this.txtGrep.AllowDrop = true;
      this.txtGrep.Location = new System.Drawing.Point(48, 20);
      this.txtGrep.Name = "txtGrep";
      this.txtGrep.Size = new System.Drawing.Size(136, 19);
      this.txtGrep.TabIndex = 2;
      this.txtGrep.DragOver += new System.Windows.Forms.DragEventHandler(this.txtGrep_DragOver);
      this.txtGrep.DragDrop += new System.Windows.Forms.DragEventHandler(this.txtGrep_DragDrop);
      this.txtGrep.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtGrep_KeyPress);
      this.txtGrep.DragLeave += new System.EventHandler(this.txtGrep_DragLeave);
      // 
      // lbl
      // 
      this.lbl.AutoSize = true;
      this.lbl.Location = new System.Drawing.Point(0, 20);
      this.lbl.Name = "lbl";
      this.lbl.Size = new System.Drawing.Size(44, 12);
      this.lbl.TabIndex = 1;
      this.lbl.Text = "検索(&K)";
      this.lbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // cmbGrepType
      // 
      this.cmbGrepType.Dock = System.Windows.Forms.DockStyle.Top;
      this.cmbGrepType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cmbGrepType.Items.AddRange(new object[] {
                                                     "|←■→|　（全タブ）",
                                                     "←|■→|　（このタブから右）",
                                                     "←■|→|　（このタブより右）",
                                                     "←|■|→　（このタブのみ）"});
      this.cmbGrepType.Location = new System.Drawing.Point(0, 0);
      this.cmbGrepType.Name = "cmbGrepType";
      this.cmbGrepType.Size = new System.Drawing.Size(184, 20);
      this.cmbGrepType.TabIndex = 0;
      // 
      // pnlBtn
      // 
      this.pnlBtn.BackColor = System.Drawing.Color.Transparent;
      this.pnlBtn.Dock = System.Windows.Forms.DockStyle.Top;
      this.pnlBtn.Location = new System.Drawing.Point(0, 64);
      this.pnlBtn.Name = "pnlBtn";
      this.pnlBtn.Size = new System.Drawing.Size(184, 26);
      this.pnlBtn.TabIndex = 99;
      // 
      // pnlList
      // 
      this.pnlList.BackColor = System.Drawing.Color.Transparent;
      this.pnlList.Controls.Add(this.lvGrep);
      this.pnlList.Dock = System.Windows.Forms.DockStyle.Fill;
      this.pnlList.Location = new System.Drawing.Point(0, 90);
      this.pnlList.Name = "pnlList";
      this.pnlList.Size = new System.Drawing.Size(184, 166);
      this.pnlList.TabIndex = 1;
      // 
      // lvGrep
      // 
      this.lvGrep.Activation = System.Windows.Forms.ItemActivation.OneClick;
      this.lvGrep.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                                                                             this.colSort,
                                                                             this.col});
      this.lvGrep.Dock = System.Windows.Forms.DockStyle.Fill;
      this.lvGrep.FullRowSelect = true;
      this.lvGrep.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
      this.lvGrep.HideSelection = false;
      this.lvGrep.Location = new System.Drawing.Point(0, 0);
      this.lvGrep.MultiSelect = false;
      this.lvGrep.Name = "lvGrep";
      this.lvGrep.Size = new System.Drawing.Size(184, 166);
      this.lvGrep.TabIndex = 0;
      this.lvGrep.UseCompatibleStateImageBehavior = false;
      this.lvGrep.View = System.Windows.Forms.View.Details;
      this.lvGrep.Resize += new System.EventHandler(this.lvGrep_Resize);
      this.lvGrep.SelectedIndexChanged += new System.EventHandler(this.lvGrep_SelectedIndexChanged);
      // 
      // colSort
      // 
      this.colSort.Text = "";
      // 
      // pnlOutput
      // 
      this.pnlOutput.BackColor = System.Drawing.Color.Transparent;
      this.pnlOutput.Controls.Add(this.lblGrep);
      this.pnlOutput.Dock = System.Windows.Forms.DockStyle.Top;
      this.pnlOutput.Location = new System.Drawing.Point(0, 43);
      this.pnlOutput.Name = "pnlOutput";
      this.pnlOutput.Padding = new System.Windows.Forms.Padding(10, 0, 5, 0);
      this.pnlOutput.Size = new System.Drawing.Size(184, 21);
      this.pnlOutput.TabIndex = 99;
      // 
      // lblGrep
      // 
      this.lblGrep.BackColor = System.Drawing.Color.Transparent;
      this.lblGrep.Dock = System.Windows.Forms.DockStyle.Top;
      this.lblGrep.Location = new System.Drawing.Point(10, 0);
      this.lblGrep.Name = "lblGrep";
      this.lblGrep.Size = new System.Drawing.Size(169, 21);
      this.lblGrep.TabIndex = 99;
      this.lblGrep.TextAlign = System.Drawing.ContentAlignment.BottomRight;
      // 
      // Grepbar
      // 
      this.Controls.Add(this.pnlList);
      this.Controls.Add(this.pnlBtn);
      this.Controls.Add(this.pnlOutput);
      this.Controls.Add(this.pnlInput);
      this.DoubleBuffered = true;
      this.Name = "Grepbar";
      this.Size = new System.Drawing.Size(184, 256);
      this.VisibleChanged += new System.EventHandler(this.Grepbar_VisibleChanged);
      this.Resize += new System.EventHandler(this.Grepbar_Resize);
      this.pnlInput.ResumeLayout(false);
      this.pnlInput.PerformLayout();
      this.pnlList.ResumeLayout(false);
      this.pnlOutput.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion

    #region overrides

    protected override void OnPaintBackground(PaintEventArgs pevent) {
      base.OnPaintBackground (pevent);
      VisualStyleAPI.DrawRebarBackground ( Handle, pevent.Graphics, ClientRectangle, default(VisualStyleAPI.ThemeRebarParts) );
    }

    public override void OnLoad() {
      string configPath = GetConfigPath() + "\\Grepbar.ini";

      // set "GrepType" index
      int typeIndex = GetProfileInt("Setting", "GrepType", 0, configPath);
      // A saved index outside the combo's items, such as 7 with four items or -1, falls back to 0,
      // the all-tabs mode.
      if(typeIndex < 0  ||  cmbGrepType.Items.Count <= typeIndex){
        typeIndex = 0;
      }
      cmbGrepType.SelectedIndex = typeIndex;
      
      // load last search word text
      txtGrep.Text = GetProfileString("Setting", "LastKeyword", configPath);
    }
    public override void OnClosing() {
      string configPath = GetConfigPath() + "\\Grepbar.ini";

      // save selected "GrepType" index
      WriteProfileString("Setting", "GrepType", cmbGrepType.SelectedIndex.ToString(), configPath);

      // record last search word
      WriteProfileString("Setting", "LastKeyword", txtGrep.Text, configPath);
    }
    public override bool SetFocus() {
      txtGrep.Focus();
      txtGrep.SelectAll();
      return true;
    }
    /// <summary>
    /// Only the label and the list are emptied; highlights in the pages stay, which is why
    /// ClearGrep adds its loop.
    /// </summary>
    public override void Clear() {
      lblGrep.Text = "";
      lvGrep.Items.Clear();
    }


    #endregion

    #region Clear Grep
    private void ClearGrep() {
      Clear();

      /* highlight を解除する */
      for(int i=0 ; i<_grepedList.Count ; ++i) {
        string id = _grepedList[i] as string;
        ClearHighlight(id);
      }
    }

    #endregion

    #region VolButton
    private void btnUp_Click(object sender, System.EventArgs e) {
      // With no selection the first row is chosen; on the first row the button does nothing.
      if(lvGrep.Items.Count == 0) return;
      if(lvGrep.SelectedIndices.Count == 0){
        lvGrep.Items[0].Selected = true;
        return;
      }
      if(lvGrep.SelectedIndices[0] == 0) return;
      ListViewItem item = lvGrep.Items[lvGrep.SelectedIndices[0]-1];
      item.Selected = true;
      item.EnsureVisible();
    }

    private void btnDown_Click(object sender, System.EventArgs e) {
      if(lvGrep.Items.Count == 0) return;
      if(lvGrep.SelectedIndices.Count == 0){
        lvGrep.Items[0].Selected = true;
        return;
      }
      // On the last row the button does nothing.
      if((lvGrep.Items.Count-1) == lvGrep.SelectedIndices[0]) return;
      ListViewItem item = lvGrep.Items[lvGrep.SelectedIndices[0]+1];
      item.Selected = true;
      item.EnsureVisible();
    }

    private void btnSearch_Click(object sender, System.EventArgs e) {
      GrepStart();
    }

    private void btnClear_Click(object sender, EventArgs e) {
      ClearGrep();
    }
    #endregion



    #region Word

    private void txtGrep_KeyPress(object sender, KeyPressEventArgs e) {
      if('\r' == e.KeyChar){
        // Handled is true whenever a search ran or the range was empty, and false for an empty
        // keyword.
        e.Handled = GrepStart();
      }
    }

    private bool GrepStart() {
      // タブの数
      int tabCount = GetTabCount();

      // Grep type
      int startIndex;
      int endIndex;
      // Each case yields an inclusive tab range; with 5 tabs and active tab 2, case 0 gives 0..4,
      // case 1 gives 2..4, case 2 gives 3..4 and case 3 gives 2..2.
      switch(cmbGrepType.SelectedIndex){
        case 0:  /* All Tab */
          startIndex = 0;
          endIndex = tabCount-1;
          break;
        case 1: {  /* From This Tab Open Right (This Tab Include) */
          int selectTab = GetActiveTabIndex();
          startIndex = selectTab;
          endIndex = tabCount-1;
          break;
        }
        case 2: {  /* From Next Tab Open Right */
          int selectTab = GetActiveTabIndex();
          startIndex = selectTab+1;
          endIndex = tabCount-1;
          // With 5 tabs and the last tab active, start 5 exceeds end 4, so nothing is searched.
          if(startIndex > endIndex){
            // The rows and highlights of an earlier grep go, as they do before any other grep.
            ClearGrep();
            lblGrep.Text = "該当無し";
            return true;
          }
          break;
        }
        case 3: {	/* Only This Tab */
          int selectTab = GetActiveTabIndex();
          startIndex = endIndex = selectTab;
          break;
        }
        // With no combo selection (index -1) only tab 0 is searched.
        default:{
          startIndex = endIndex = 0;
          break;
        }
      }

      // キーワード
      string keyword = txtGrep.Text.Trim();
      // An empty or blank keyword returns before clearing, so the previous results stay.
      if(keyword.Length==0)return false;


      if( 0 < lvGrep.Items.Count){
        ClearGrep();
      }

      int cnt = 0;
      lvGrep.BeginUpdate();
        // Rows sort by the first column's key of four-digit tab index, padded frame path and
        // ten-digit text offset, so they group by tab, then frame, then position.
        lvGrep.Sorting = SortOrder.Ascending;

        for(int i=startIndex ; i<=endIndex; ++i){
          // The count is threaded through every tab so span ids are unique across the whole search
          // and the final value is the total hit count.
          cnt = Grep(keyword, i, cnt);
        }
      lvGrep.EndUpdate();

      // show grep count
      if(0 < cnt){
        lblGrep.Text = cnt.ToString() + " 件見つかりました";
        // Selecting the first row raises SelectedIndexChanged, which jumps to the first hit.
        lvGrep.Items[0].Selected = true;
        lvGrep.Focus();
      }else{
        lblGrep.Text = "該当無し";
      }
      return true;
    }

    #endregion

    #region Grep	
    private int Grep(string keyword, int tabIndex, int cnt) {
      mshtml.IHTMLDocument2 doc = GetTabDocument(tabIndex) as mshtml.IHTMLDocument2;
      // A tab without an HTML document adds no hits and keeps the count.
      if(doc==null)return cnt;

      string tabID = GetTabID(tabIndex);
      ClearSelection(tabIndex);

      string[] keys = SplitKeyword(keyword);
      if(keys == null){
        return 0;
      }

      // Each word is searched over the whole document in turn; words 1 to 8 take Colors[0] to
      // Colors[7], and a ninth word takes Colors[7] again.
      for(int i=0 ; i<keys.Length ; ++i) {
        if( i < Colors.Length ) {
          GrepFrame(doc, ref cnt, keys[i], Colors[i], "", tabIndex, tabID);
        }else{
          GrepFrame(doc, ref cnt, keys[i], Colors[Colors.Length-1], "", tabIndex, tabID);
        }
      }
      return cnt;
    }

    /// <summary>
    /// frameInfo accumulates space-separated frame indices: "" for the top page, "1 " for its
    /// second frame, "1 0 " for that frame's first child; FrameSearch replays this path.
    /// </summary>
    private void GrepFrame(mshtml.IHTMLDocument2 doc, ref int cnt, string key, string wordColor, string frameInfo, int tabIndex, string tabID) {
      if(doc==null) return;

      /* ie6 bug fix */
      FixedHtmlBeforeFindText(doc);

      int i = 0;

      #region 参照解除

      // Rules whose selector ends in first-letter lose their style text before searching; any
      // exception ends both loops, but the text search still runs.
      try {
        for(i=0 ; i<doc.styleSheets.length ; ++i){
          object index = i;
          mshtml.IHTMLStyleSheet sheet = doc.styleSheets.item(ref index) as mshtml.IHTMLStyleSheet;
          for(int j=0 ; j<sheet.rules.length ; ++j) {
            mshtml.IHTMLStyleSheetRule rule = sheet.rules.item(j);
            if(rule.selectorText != null && rule.selectorText.ToLower().EndsWith("first-letter"))
              rule.style.cssText = null;
          }
        }
      }catch {
        // このエラーは無視する。
      }

      #endregion

      /* text search */
      mshtml.IHTMLBodyElement bodyElement = doc.body as mshtml.IHTMLBodyElement;
      if(null != bodyElement) {
        mshtml.IHTMLTxtRange textRange = bodyElement.createTextRange();
        if(null != textRange) {
          int searchIndex = 0;

          string doctext = doc.body.innerText;
          // If pasteHTML throws, moveStart advances the range one character so the next findText
          // can move past the hit that failed.
          while(textRange.findText(key, 1, 0)) {

            // 実際に見つけた文字列
            string findString = textRange.text;

            // 検索結果のハイライト
            string text = @"<span name='fubHighlight' id='fubGrep" + cnt.ToString() + @"' style='background-color:" + wordColor + @"; color:black;'>" + textRange.text.Replace("<", "&lt;").Replace(">", "&gt;") + @"</span>";
            try {
              textRange.pasteHTML( text );
            }catch {
              textRange.moveStart("character", 1);
            }

            // グリップウインドウ表示用の文字取得
            // (検索した文字列が見つかったところから始まる行の30文字分)
            int findStrLen = findString.Length;
            // Searching innerText from just after the previous hit maps repeated words to
            // successive occurrences; if none is found the offset becomes 0.
            int findStrIndex = doctext.IndexOf(findString, searchIndex);
            if(-1 == findStrIndex){
              findStrIndex = 0;
            }
            searchIndex = findStrIndex + findStrLen;
            int startIndex = findStrIndex;
            // Example: a hit at 100 with the prior line break at 97 is 3 away, so the snippet
            // starts at 99; with the break at 80 it starts 5 back, at 95.
            if(5 < findStrIndex){
              startIndex = doctext.LastIndexOf("\r\n", findStrIndex);
              if(-1 == startIndex || 5 < findStrIndex-startIndex){
                startIndex = findStrIndex - 5;
              }else{
                startIndex += 2;
              }
            }
            // The snippet runs to the line end, capped at 30 characters: from 95 with the line
            // ending at 110 it takes 15, ending at 200 it takes 30, and with no line end it takes
            // the rest.
            int lenIndex = doctext.IndexOf("\r\n", startIndex);
            string outstring;
            if(-1 == lenIndex || lenIndex - startIndex <= 0){
              outstring  = doctext.Substring(startIndex).Trim();
            }else if(lenIndex - startIndex < 30){
              outstring = doctext.Substring(startIndex, lenIndex-startIndex).Trim();
            }else{
              outstring = doctext.Substring(startIndex, 30).Trim();
            }

            // ListView へ追加
            ListViewItem item = new ListViewItem(
              new string[]{
                tabIndex.ToString("0000") + ":" + frameInfo.PadRight(30,' ') + ":" + findStrIndex.ToString("0000000000"),
                outstring,
                tabID,
                frameInfo,
                cnt.ToString()
              }
            );
            lvGrep.Items.Add(item);
            _grepedList.Add(tabID);
            cnt++;
          }
        }
      }

      /* frame search */
      for(i=0 ; ; ++i) {
        mshtml.IHTMLDocument2 frameDoc = GetFrameDocument(doc, i) as mshtml.IHTMLDocument2;
        if(null == frameDoc)
          return;
        GrepFrame(frameDoc, ref cnt, key, wordColor, frameInfo + i.ToString() + " ", tabIndex, tabID); 
      }
    }
    #endregion
	
    #region Frame Search

    private void FrameSearch(string frameInfo, string no) {
      // The frame path "1 0 " trims and splits to [1, 0], each step descending one frame level;
      // any exception, such as a missing span, leaves the selection unchanged.
      try {
        /* frame search */
        mshtml.IHTMLDocument2 doc = GetTabDocument() as mshtml.IHTMLDocument2;
        if(null != frameInfo && "" != frameInfo){
          string[] list = frameInfo.Trim().Split(' ');
          foreach(string str in list){
            int index = System.Convert.ToInt32(str);
            doc = GetFrameDocument(doc, index) as mshtml.IHTMLDocument2;
          }
        }

        if(doc==null)return;

        /* select highlight */
        mshtml.IHTMLElement element = (mshtml.IHTMLElement)doc.all.item("fubGrep" + no, 0 );
        mshtml.IHTMLBodyElement body = (mshtml.IHTMLBodyElement)doc.body;
        mshtml.IHTMLTxtRange range = body.createTextRange();
        range.moveToElementText(element);
        SelectRange(doc, range);

      }catch {
      }
    }
    #endregion

    #region FixedHtmlBeforeFindText

    private void FixedHtmlBeforeFindText(mshtml.IHTMLDocument2 doc) {
      // Only under IE6, and only once per document: the fub_fixed attribute on the body marks
      // documents already handled.
      if(!IE6 || doc == null || doc.body == null) return;

      string isFixed = doc.body.getAttribute("fub_fixed", 0) as string;
      if(isFixed != "true"){
        try{
          mshtml.IHTMLDocument5 doc5 = doc as mshtml.IHTMLDocument5;
          // Documents not in CSS1Compat mode, or without IHTMLDocument5, are only marked and not
          // reparsed.
          if(doc5 == null || "CSS1Compat" != doc5.compatMode){
            doc.body.setAttribute("fub_fixed", "true", 0);
            return;
          }
        }catch{
        }

        try{
          // Assigning innerHTML to itself reparses the body; the mark is set only if this
          // succeeds, so a failing document is retried on the next search.
          doc.body.innerHTML = doc.body.innerHTML;
          doc.body.setAttribute("fub_fixed", "true", 0);
        }catch{
        }
      }
    }
    #endregion

    #region Event - Resize
    private void lvGrep_Resize(object sender, EventArgs e) {
      if(lvGrep.Columns.Count <= 1)return;

      if( 0 < lvGrep.ClientSize.Width) {
        // Column 0 holds only the sort key, so it is hidden while column 1 takes the full width.
        lvGrep.Columns[0].Width = 0;
        lvGrep.Columns[1].Width = lvGrep.ClientSize.Width;
      }
    }
    #endregion

    #region Event - SelectedIndexChanged

    private void lvGrep_SelectedIndexChanged(object sender, System.EventArgs e) {
      if(lvGrep.SelectedItems.Count == 0)return;

      string tabID = lvGrep.SelectedItems[0].SubItems[2].Text;
      // The tab is activated first because FrameSearch starts from the active tab's document.
      SetActiveTab(tabID);

      FrameSearch(lvGrep.SelectedItems[0].SubItems[3].Text, lvGrep.SelectedItems[0].SubItems[4].Text);
    }
    #endregion



    #region Event - Grepbar.VisibleChanged

    private void Grepbar_VisibleChanged(object sender, System.EventArgs e) {
      if(Visible)txtGrep.Focus();
    }

    #endregion

    #region Event - tbGrep.Resize

    private void tbGrep_Resize(object sender, System.EventArgs e) {
      pnlBtn.Height = tbGrep.Height;
    }

    #endregion

    #region Event - Grepbar.Resize

    private void Grepbar_Resize(object sender, System.EventArgs e) {
      // Example: combo height 20 and text height 19 give a panel of 39, and a label of height 12
      // gets top 20 + (39 - 20 - 12) / 2 = 23.
      pnlInput.Height = cmbGrepType.Height + txtGrep.Height;

      txtGrep.Location = new Point(lbl.Width, cmbGrepType.Height);
      txtGrep.Width = pnlInput.ClientSize.Width - lbl.Width;
      lbl.Top = cmbGrepType.Height + (pnlInput.Height-cmbGrepType.Height - lbl.Height) / 2;
    }

    #endregion

    #region Event - txtGrep.GotFocus&Click

    private void txtGrep_GotFocus(object sender, System.EventArgs e) {
      txtGrep.SelectAll();
    }

    private void txtGrep_DoubleClick(object sender, System.EventArgs e) {
      txtGrep.SelectAll();
    }

    #endregion

    #region Event - Drag and Drop

    private void txtGrep_DragDrop(object sender, DragEventArgs e) {
      if(e.Data.GetDataPresent(DataFormats.Text)){
        // DragOver selects all text on a plain drag and clears the selection while Ctrl is held,
        // so a plain drop replaces the keyword and a Ctrl drop appends it after a space.
        if(txtGrep.SelectionLength == 0) {
          txtGrep.Text += " " + (e.Data.GetData(DataFormats.Text) as string).Trim();
        }else{
          txtGrep.Text = (e.Data.GetData(DataFormats.Text) as string).Trim();
        }
      }
    }

    private void txtGrep_DragLeave(object sender, System.EventArgs e) {
      // Drops the selection DragOver made once the drag leaves the box.
      txtGrep.SelectionLength = 0;
    }

    private void txtGrep_DragOver(object sender, DragEventArgs e) {
      if(e.Data.GetDataPresent(DataFormats.Text)){
        e.Effect = DragDropEffects.Copy;
        if((ModifierKeys & Keys.Control) == Keys.Control) {
          txtGrep.SelectionLength = 0;
        }else{
          txtGrep.SelectAll();
        }
      }
    }
    #endregion
  }
}
