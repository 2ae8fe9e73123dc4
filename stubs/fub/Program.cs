// Stand-in for the browser fub.exe, the host program of the plug-ins. It does the host's part
// only: loads Plugins/*.dll, places each plug-in, hands it the browser actions (IPluginHost) and
// its mouse messages, and shows tabs with local HTML pages. Every action asked for is logged.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using System.Windows.Forms;
using mshtml;
using fubPlugin;
using Microsoft.Win32;

namespace fub
{
	public static class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			MainForm form = new MainForm();
			form.LoadPlugins();
			foreach (string arg in args)
			{
				form.OpenTab(arg);
			}
			Application.Run(form);
		}
	}

	public class Tab
	{
		public string ID;
		public string URL;
		public HTMLDocument Document;
		public TabPage Page;
		public RichTextBox View;
		public int SelectionStart, SelectionEnd;
		public readonly List<string> Back = new List<string>();
		public readonly List<string> Forward = new List<string>();
	}

	public class MainForm : Form, IPluginHost, IMessageFilter
	{
		private const string KeywordSpan = "<span name='fubHighlight' class='fubKeyword' style='background-color:#ffff00;'>";

		public readonly List<PluginBase> Plugins = new List<PluginBase>();
		public readonly List<Tab> Tabs = new List<Tab>();
		public readonly ListBox Log = new ListBox();
		public readonly TabControl TabView = new TabControl();
		public readonly TextBox Address = new TextBox();
		public readonly ComboBox ModuleBox = new ComboBox();
		public readonly TextBox CommandBox = new TextBox();
		public string PageSearchKeyword = "";
		private readonly Panel toolbarBand = new Panel();
		private readonly Panel sidePanel = new Panel();
		private readonly ToolStripStatusLabel status = new ToolStripStatusLabel();
		private readonly MenuItem pluginMenu = new MenuItem("プラグイン(&P)");
		private int tabCount;
		private float fontSize = 10;

		public MainForm()
		{
			Text = "fub (stand-in)";
			Size = new Size(1000, 700);

			TabView.Dock = DockStyle.Fill;
			TabView.SelectedIndexChanged += delegate { SyncActiveTab(true); };

			Panel addressBar = new Panel { Dock = DockStyle.Top, Height = 24 };
			Button open = new Button { Text = "新しいタブで開く", Dock = DockStyle.Right, Width = 130 };
			open.Click += delegate { OpenTab(Address.Text); };
			Address.Dock = DockStyle.Fill;
			Address.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) Navigate(Address.Text); };
			addressBar.Controls.Add(Address);
			addressBar.Controls.Add(open);

			toolbarBand.Dock = DockStyle.Top;
			toolbarBand.Height = 0;
			sidePanel.Dock = DockStyle.Left;
			sidePanel.Width = 230;
			Splitter splitter = new Splitter { Dock = DockStyle.Left };

			Panel commandBar = new Panel { Dock = DockStyle.Bottom, Height = 24 };
			Button send = new Button { Text = "コマンド送信", Dock = DockStyle.Right, Width = 110 };
			send.Click += delegate { SendCommand(); };
			ModuleBox.Dock = DockStyle.Left;
			ModuleBox.Width = 160;
			ModuleBox.DropDownStyle = ComboBoxStyle.DropDownList;
			CommandBox.Dock = DockStyle.Fill;
			CommandBox.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) SendCommand(); };
			commandBar.Controls.Add(CommandBox);
			commandBar.Controls.Add(ModuleBox);
			commandBar.Controls.Add(send);

			Log.Dock = DockStyle.Bottom;
			Log.Height = 110;
			StatusStrip statusStrip = new StatusStrip();
			statusStrip.Items.Add(status);

			Controls.Add(TabView);
			Controls.Add(splitter);
			Controls.Add(sidePanel);
			Controls.Add(toolbarBand);
			Controls.Add(addressBar);
			Controls.Add(commandBar);
			Controls.Add(Log);
			Controls.Add(statusStrip);

			MenuItem file = new MenuItem("ファイル(&F)");
			file.MenuItems.Add("タブを閉じる(&C)", delegate { ExecCommand("CloseTab"); });
			file.MenuItems.Add("終了(&X)", delegate { Close(); });
			Menu = new MainMenu(new MenuItem[] { file, pluginMenu });

			Application.AddMessageFilter(this);
		}

		/// <summary>Loads each PluginBase class from Plugins/*.dll beside the program and calls its OnLoad.</summary>
		public void LoadPlugins()
		{
			// The browser engine's install writes its version; Grepbar reads it.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
			{
				if (key.GetValue("Version") == null) key.SetValue("Version", "7.0.5730.13");
			}
			string folder = Path.Combine(Application.StartupPath, "Plugins");
			if (!Directory.Exists(folder)) return;
			string[] files = Directory.GetFiles(folder, "*.dll");
			Array.Sort(files);
			foreach (string file in files)
			{
				try
				{
					foreach (Type type in Assembly.LoadFrom(file).GetTypes())
					{
						if (type.IsSubclassOf(typeof(PluginBase)) && !type.IsAbstract)
						{
							AddPlugin((PluginBase)Activator.CreateInstance(type));
						}
					}
				}
				catch (Exception ex)
				{
					AddLog("Plug-in " + Path.GetFileName(file) + " failed: " + ex);
				}
			}
		}

		private void AddPlugin(PluginBase plugin)
		{
			plugin.Host = this;
			Plugins.Add(plugin);
			if (plugin is IExplorerbar)
			{
				plugin.Dock = (sidePanel.Controls.Count == 0) ? DockStyle.Fill : DockStyle.Top;
				sidePanel.Controls.Add(plugin);
			}
			else if (plugin is IToolbar)
			{
				plugin.Dock = DockStyle.Top;
				toolbarBand.Controls.Add(plugin);
				plugin.Resize += delegate { LayoutToolbarBand(); };
				LayoutToolbarBand();
			}
			MenuItem item = new MenuItem(plugin.PluginName);
			IMouseHookModule hook = plugin as IMouseHookModule;
			if (hook != null && hook.HasSetting())
			{
				item.MenuItems.Add("設定(&S)...", delegate { hook.ShowSetting(this); });
			}
			item.MenuItems.Add("クリア(&C)", delegate { plugin.Clear(); });
			pluginMenu.MenuItems.Add(item);
			if (plugin is IModule)
			{
				ModuleBox.Items.Add(plugin.PluginName);
				if (ModuleBox.SelectedIndex < 0) ModuleBox.SelectedIndex = 0;
			}
			plugin.OnLoad();
			AddLog("Loaded " + plugin.PluginName + " (" + plugin.GetType().Name + ")");
		}

		private void LayoutToolbarBand()
		{
			int height = 0;
			foreach (Control c in toolbarBand.Controls) height += c.Height;
			toolbarBand.Height = height;
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);
			foreach (PluginBase plugin in Plugins)
			{
				plugin.OnClosing();
			}
			Application.RemoveMessageFilter(this);
		}

		/// <summary>Sends the command box's text to the chosen IModule plug-in, as a key binding does.</summary>
		public void SendCommand()
		{
			foreach (PluginBase plugin in Plugins)
			{
				if (plugin is IModule && plugin.PluginName == (string)ModuleBox.SelectedItem)
				{
					AddLog("Execute " + plugin.PluginName + ": " + CommandBox.Text);
					((IModule)plugin).Execute(CommandBox.Text);
				}
			}
		}

		public void AddLog(string line)
		{
			Log.Items.Add(line);
			Log.TopIndex = Log.Items.Count - 1;
		}

		#region Tabs
		public Tab ActiveTab
		{
			get { return (0 <= TabView.SelectedIndex && TabView.SelectedIndex < Tabs.Count) ? Tabs[TabView.SelectedIndex] : null; }
		}

		public void OpenTab(string url)
		{
			url = TabAddress(url);
			if (url == null) return;
			AddLog("OpenTab " + url);
			Tab tab = new Tab { ID = "tab" + (++tabCount) };
			tab.View = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, HideSelection = false, BackColor = Color.White };
			tab.View.Font = new Font(FontFamily.GenericSansSerif, fontSize);
			tab.View.VisibleChanged += delegate { if (tab.View.Visible) Render(tab); };
			ContextMenuStrip menu = new ContextMenuStrip();
			menu.Items.Add("戻る", null, delegate { ExecCommand("GoBack"); });
			menu.Items.Add("進む", null, delegate { ExecCommand("GoForward"); });
			menu.Opening += delegate { AddLog("ContextMenu"); };
			tab.View.ContextMenuStrip = menu;
			tab.Page = new TabPage();
			tab.Page.Controls.Add(tab.View);
			Tabs.Add(tab);
			Load(tab, url);
			TabView.TabPages.Add(tab.Page);
			TabView.SelectedTab = tab.Page;
			SyncActiveTab(true);
		}

		/// <summary>Navigates the active tab, or opens one when there is none.</summary>
		public void Navigate(string url)
		{
			Tab tab = ActiveTab;
			if (tab == null)
			{
				OpenTab(url);
				return;
			}
			url = TabAddress(url);
			if (url == null) return;
			AddLog("Navigate " + url);
			tab.Back.Add(tab.URL);
			tab.Forward.Clear();
			Load(tab, url);
			SyncActiveTab(false);
		}

		/// <summary>A tab's address: an absolute URL, or a local file's absolute path; null, logged, when the text is neither.</summary>
		private string TabAddress(string url)
		{
			Uri uri;
			if (Uri.TryCreate(url, UriKind.Absolute, out uri)) return url;
			if (File.Exists(url)) return Path.GetFullPath(url);
			AddLog("Not an address: " + url);
			return null;
		}

		/// <summary>A local HTML file (a path or file:// URL) is read; any other address gets an empty page.</summary>
		private void Load(Tab tab, string url)
		{
			tab.URL = url;
			string path = url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
			string html = "", folder = "";
			try
			{
				if (File.Exists(path))
				{
					html = File.ReadAllText(path);
					folder = Path.GetDirectoryName(path);
				}
			}
			catch (ArgumentException) { }
			tab.Document = new HTMLDocument(html, folder);
			foreach (HTMLDocument document in Documents(tab.Document)) document.Changed += delegate { Render(tab); };
			tab.SelectionStart = tab.SelectionEnd = 0;
			Uri uri;
			tab.Page.Text = (html.Length != 0) ? Path.GetFileName(path) : (Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.Host : url);
			Render(tab);
			if (tab == ActiveTab) Address.Text = url;
		}

		private void SyncActiveTab(bool changed)
		{
			if (ActiveTab == null) return;
			Address.Text = ActiveTab.URL;
			foreach (PluginBase plugin in Plugins)
			{
				ISyncActiveTab sync = plugin as ISyncActiveTab;
				if (sync == null) continue;
				if (changed) sync.OnSelectedTabChange();
				sync.OnActiveTabNavigated();
			}
		}

		/// <summary>The page's document, then each of its frames' documents, in document order.</summary>
		private static List<HTMLDocument> Documents(HTMLDocument page)
		{
			List<HTMLDocument> documents = new List<HTMLDocument> { page };
			foreach (HTMLDocument frame in page.Frames) documents.AddRange(Documents(frame));
			return documents;
		}

		/// <summary>The tab's text: the page's own, then each frame's on a line of its own.</summary>
		private static string TabText(Tab tab)
		{
			return string.Join("\r\n", Documents(tab.Document).ConvertAll(document => document.Text).ToArray());
		}

		/// <summary>Where the document's text starts in the tab's text; -1 when the document is not the tab's.</summary>
		private static int TextOffset(Tab tab, HTMLDocument document)
		{
			int offset = 0;
			foreach (HTMLDocument d in Documents(tab.Document))
			{
				if (d == document) return offset;
				offset += d.Text.Length + 2;
			}
			return -1;
		}

		/// <summary>Shows the text of the page and its frames, their highlights and the selection.</summary>
		private void Render(Tab tab)
		{
			string text = TabText(tab);
			tab.View.Text = text.Replace("\r\n", "\n");
			// Mono's RichTextBox keeps the old colours when the same text is set again.
			tab.View.SelectAll();
			tab.View.SelectionBackColor = tab.View.BackColor;
			tab.View.SelectionColor = tab.View.ForeColor;
			int offset = 0;
			foreach (HTMLDocument document in Documents(tab.Document))
			{
				foreach (KeyValuePair<int[], string> highlight in document.Highlights())
				{
					int start = offset + highlight.Key[0];
					tab.View.Select(ViewIndex(text, start), ViewIndex(text, start + highlight.Key[1]) - ViewIndex(text, start));
					Color color = Color.Yellow;
					try { color = ColorTranslator.FromHtml(highlight.Value); }
					catch (Exception) { }
					// Mono's RichTextBox draws no back colour, so the text is also drawn in a darker tone of it.
					tab.View.SelectionBackColor = color;
					tab.View.SelectionColor = ControlPaint.Dark(color, 0.4f);
				}
				offset += document.Text.Length + 2;
			}
			Select(tab, tab.SelectionStart, tab.SelectionEnd);
		}

		/// <summary>The view keeps one character per line break where the text has two.</summary>
		private static int ViewIndex(string text, int index)
		{
			int crs = 0;
			for (int i = 0; i < index && i < text.Length; i++) if (text[i] == '\r') crs++;
			return index - crs;
		}

		private void Select(Tab tab, int start, int end)
		{
			tab.SelectionStart = start;
			tab.SelectionEnd = end;
			string text = TabText(tab);
			tab.View.Select(ViewIndex(text, start), ViewIndex(text, end) - ViewIndex(text, start));
			if (start < end) tab.View.ScrollToCaret();
		}

		private Tab TabAt(Point screenPoint)
		{
			foreach (Tab tab in Tabs)
			{
				if (tab.View.Visible && tab.View.RectangleToScreen(tab.View.ClientRectangle).Contains(screenPoint)) return tab;
			}
			return ActiveTab;
		}

		/// <summary>Highlights each occurrence of the word in the page.</summary>
		private void Highlight(Tab tab, string word)
		{
			IHTMLTxtRange range = ((IHTMLBodyElement)tab.Document.body).createTextRange();
			while (range.findText(word, 1, 0))
			{
				range.pasteHTML(KeywordSpan + HttpUtility.HtmlEncode(range.text) + "</span>");
			}
		}
		#endregion

		#region IPluginHost
		public void OpenTabsForWebSearch(PluginBase sender, string[] urls, string keyword)
		{
			AddLog("OpenTabsForWebSearch " + keyword + ": " + string.Join(" ", urls));
			foreach (string url in urls)
			{
				OpenTab(url);
			}
			foreach (PluginBase plugin in Plugins)
			{
				if (plugin != sender) plugin.SetKeyword(keyword);
			}
		}

		public string GetTabURL() { return (ActiveTab != null) ? ActiveTab.URL : ""; }
		public int GetTabCount() { return Tabs.Count; }
		public int GetActiveTabIndex() { return TabView.SelectedIndex; }
		public string GetTabID(int index) { return (0 <= index && index < Tabs.Count) ? Tabs[index].ID : null; }

		public void SetActiveTab(string id)
		{
			for (int i = 0; i < Tabs.Count; i++)
			{
				if (Tabs[i].ID == id && TabView.SelectedIndex != i) TabView.SelectedIndex = i;
			}
		}

		public object GetTabDocument(int index) { return (0 <= index && index < Tabs.Count) ? Tabs[index].Document : null; }

		public void ClearSelection(int index)
		{
			if (0 <= index && index < Tabs.Count) Select(Tabs[index], 0, 0);
		}

		public void SelectRange(object doc, object range)
		{
			HTMLTxtRange textRange = range as HTMLTxtRange;
			foreach (Tab tab in Tabs)
			{
				int offset = TextOffset(tab, doc as HTMLDocument);
				if (0 <= offset && textRange != null)
				{
					AddLog("SelectRange " + tab.ID + " " + textRange.text);
					Select(tab, offset + textRange.Start, offset + textRange.End);
				}
			}
		}

		public void SetPageSearchKeyword(string keyword) { PageSearchKeyword = keyword; }

		/// <summary>Highlights the word in the active page and, when next is true, selects its next occurrence.</summary>
		public void PageSearch(string word, bool next)
		{
			AddLog("PageSearch " + word + (next ? " next" : " highlight"));
			Tab tab = ActiveTab;
			if (tab == null || word.Length == 0) return;
			tab.Document.ClearHighlights(" class='fubKeyword'");
			Highlight(tab, word);
			if (next) FindNext(tab, word, true);
		}

		private void FindNext(Tab tab, string word, bool forward)
		{
			string text = TabText(tab);
			int index = forward ? text.IndexOf(word, tab.SelectionEnd, StringComparison.OrdinalIgnoreCase)
				: ((0 < tab.SelectionStart) ? text.LastIndexOf(word, tab.SelectionStart - 1, StringComparison.OrdinalIgnoreCase) : -1);
			if (index < 0) index = forward ? text.IndexOf(word, StringComparison.OrdinalIgnoreCase) : text.LastIndexOf(word, StringComparison.OrdinalIgnoreCase);
			if (0 <= index) Select(tab, index, index + word.Length);
		}

		public void HighlightKeyword(string keyword)
		{
			AddLog("HighlightKeyword " + keyword);
			Tab tab = ActiveTab;
			if (tab == null || keyword == null) return;
			tab.Document.ClearHighlights(" class='fubKeyword'");
			foreach (string word in keyword.Split(new char[] { ' ', '\u3000' }, StringSplitOptions.RemoveEmptyEntries))
			{
				Highlight(tab, word);
			}
		}

		public void ClearHighlight(string tabID)
		{
			Tab tab = ActiveTab;
			foreach (Tab t in Tabs) if (t.ID == tabID) tab = t;
			AddLog("ClearHighlight " + ((tab != null) ? tab.ID : ""));
			if (tab != null) foreach (HTMLDocument document in Documents(tab.Document)) document.ClearHighlights("");
		}

		/// <summary>Runs the browser commands of menu.default that the stand-in understands; every command is logged.</summary>
		public void ExecCommand(string command)
		{
			AddLog("ExecCommand " + command);
			Tab tab = ActiveTab;
			switch (command)
			{
			case "LeftTab":
			case "RightTab":
				if (0 < Tabs.Count) TabView.SelectedIndex = (TabView.SelectedIndex + Tabs.Count + (command == "LeftTab" ? -1 : 1)) % Tabs.Count;
				break;
			case "GoBack":
			case "GoForward":
				List<string> from = (command == "GoBack") ? tab?.Back : tab?.Forward;
				if (from == null || from.Count == 0) break;
				((command == "GoBack") ? tab.Forward : tab.Back).Add(tab.URL);
				Load(tab, from[from.Count - 1]);
				from.RemoveAt(from.Count - 1);
				SyncActiveTab(false);
				break;
			case "MoveNext":
			case "MovePrevious":
				if (tab != null && PageSearchKeyword.Length != 0) FindNext(tab, PageSearchKeyword, command == "MoveNext");
				break;
			case "Reload":
				if (tab != null) Load(tab, tab.URL);
				break;
			case "CloseTab":
				if (tab == null) break;
				// Mono's TabControl keeps the removed page's index, so a neighbour is selected first.
				int index = TabView.SelectedIndex;
				if (1 < Tabs.Count) TabView.SelectedIndex = (index == Tabs.Count - 1) ? index - 1 : index + 1;
				Tabs.Remove(tab);
				TabView.TabPages.Remove(tab.Page);
				SyncActiveTab(true);
				break;
			case "MinimizeWindow":
				WindowState = FormWindowState.Minimized;
				break;
			default:
				if (command.StartsWith("FontSize") && command.Length == 9 && char.IsDigit(command[8]))
				{
					SetFontSize(8 + 2 * (command[8] - '0'));
				}
				break;
			}
		}

		private void SetFontSize(float size)
		{
			fontSize = Math.Max(6, size);
			foreach (Tab tab in Tabs)
			{
				tab.View.Font = new Font(FontFamily.GenericSansSerif, fontSize);
				Render(tab);
			}
		}

		public void SetStatusText(string text) { status.Text = text; }

		public void PageScrollCursorPoint(bool bottom, Point point)
		{
			AddLog("PageScroll " + (bottom ? "bottom" : "top") + " at " + point.X + "," + point.Y);
			Tab tab = TabAt(point);
			if (tab == null) return;
			tab.View.SelectionStart = bottom ? tab.View.TextLength : 0;
			tab.View.ScrollToCaret();
		}

		public void ZoomCursorPoint(bool zoomIn)
		{
			AddLog("Zoom " + (zoomIn ? "in" : "out"));
			SetFontSize(fontSize + (zoomIn ? 2 : -2));
		}
		#endregion

		/// <summary>Hands the page views' mouse messages to the mouse-hook plug-ins; drops one a plug-in takes.</summary>
		public bool PreFilterMessage(ref Message m)
		{
			// While Alt is held Mono addresses the wheel to the form, so a wheel over the page view counts as the view's.
			bool wheelOverPage = m.Msg == 0x020A && ActiveTab != null && ActiveTab.View.RectangleToScreen(ActiveTab.View.ClientRectangle).Contains(Cursor.Position);
			if (m.Msg < 0x0200 || 0x020D < m.Msg || !(Control.FromHandle(m.HWnd) is RichTextBox || wheelOverPage))
			{
				return false;
			}
			foreach (PluginBase plugin in Plugins)
			{
				IMouseHookModule hook = plugin as IMouseHookModule;
				bool captured = false;
				if (hook != null && hook.PreProcessMouseMessage(ref m, ref captured))
				{
					return true;
				}
			}
			return false;
		}
	}
}
