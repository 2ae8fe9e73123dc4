/*
 * Drives the search bar plug-in through its engine list from search.xml, web searches that open
 * tabs, keyword and highlight buttons, host commands, and settings kept in Searchbar.ini. Each
 * test starts a host from clean settings, types into the keyword box and checks the host's log
 * lines. The running plug-in picks up rewrites of search.xml; the tests wait for that by pumping
 * until the engine menu's item count changes.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using fubPlugin;
using Xunit;

public class SearchbarTests : PluginTest
{
	public SearchbarTests() : base("Searchbar") { }

	/// <summary>
	/// Fetched by name on each use, so these follow the new plug-in instance after a Restart.
	/// </summary>
	private ComboBox Box { get { return Get<ComboBox>("cmbKeyword"); } }
	private CommandBar Bar { get { return Get<CommandBar>("tbSearch"); } }
	private CommandBarItem Item(string name) { return Get<CommandBarItem>(name); }

	/// <summary>Opens the engine menu from the search button's arrow and clicks the named entries.</summary>
	private void ChooseFromMenu(params string[] path)
	{
		// Clicks 4 pixels inside the search button's right edge, where its drop-down arrow opens
		// the engine menu.
		System.Drawing.Rectangle rect = Item("btnWebSearch").ItemRectangle(Bar.Handle, 0);
		Ui.Click(Bar, new System.Drawing.Point(rect.Right - 4, rect.Top + 10));
		ToolStripItemCollection items = Ui.Get<ContextMenuStrip>(Bar, "dropDown").Items;
		// Each name is looked up in the current level, and only the last is clicked; earlier names
		// just lead into their submenus.
		foreach (string name in path)
		{
			ToolStripMenuItem item = items.OfType<ToolStripMenuItem>().First(i => i.Text == name);
			if (name == path.Last()) item.PerformClick();
			items = item.DropDownItems;
		}
		// Lets the click's effects, such as tabs opened by a direct search, reach the log before
		// it is read.
		Ui.Pump(100);
	}

	[Fact]
	public void FirstStartCopiesTheEnginesAndListsThemInFileOrder()
	{
		Start();
		Ui.Run(delegate
		{
			// On a first start, search.default is copied unchanged to the plug-in's search.xml.
			Assert.Equal(File.ReadAllText(Path.Combine(Ui.Folder, "search.default")), File.ReadAllText(Config("search.xml")));
			CommandBar menu = Get<CommandBar>("cmdbarMenu");
			// The empty text is a separator; the first engine is checked and named on the search
			// button.
			Assert.Equal(new[] { "Google", "Yahoo!", "Wikipedia", "Google+Yahoo!", "このページへのリンク", "", "オプション" },
				menu.Items.Cast<CommandBarItem>().Select(i => i.Text));
			Assert.True(menu.Items[0].Checked);
			Assert.Equal("Google", Item("btnWebSearch").Text);
		});
	}

	[Fact]
	public void WebSearchOpensATabPerUrlOfTheCheckedEngine()
	{
		Start(Ui.Page("a.html", "<p>text</p>"));
		Ui.Run(delegate
		{
			// This first search puts "old" in the history.
			Box.Text = "old";
			Enter();
			Box.Text = "日本 語";
			string[] log = Logged(() => Enter());
			// The keyword as UTF-8 bytes in lowercase hex, with the space encoded as "+".
			Assert.Contains("OpenTab http://www.google.co.jp/search?hl=ja&q=%e6%97%a5%e6%9c%ac+%e8%aa%9e", log);
			// Newest keyword first.
			Assert.Equal(new[] { "日本 語", "old" }, Box.Items.Cast<string>());
			// The keyword is also set in the Googlebar plug-in's box.
			Assert.Equal("日本 語", Ui.Get<ComboBox>(Ui.Plugin(Host, "Googlebar"), "cmbKeyword").Text);

			ChooseFromMenu("Google+Yahoo!");
			Assert.Equal("Google+Yahoo!", Item("btnWebSearch").Text);
			log = Logged(() => Ui.ClickItem(Bar, Item("btnWebSearch")));
			// A combined engine opens one tab for each URL it defines.
			Assert.Equal(2, log.Count(l => l.StartsWith("OpenTab ")));
			Assert.Contains("OpenTab http://search.yahoo.co.jp/search?p=%e6%97%a5%e6%9c%ac+%e8%aa%9e&ei=UTF-8", log);

			// With direct search on, choosing an engine in the menu searches at once.
			ChooseFromMenu("オプション", "メニュー選択時に直接検索する(&D)");
			Assert.True(Item("mnDirectSearch").Checked);
			log = Logged(() => ChooseFromMenu("Yahoo!"));
			Assert.Contains("OpenTab http://search.yahoo.co.jp/search?p=%e6%97%a5%e6%9c%ac+%e8%aa%9e&ei=UTF-8", log);
		});
	}

	[Fact]
	public void EnginesEncodeTheKeywordAsTheyDefineIt()
	{
		string page = Ui.Page("a b.html", "<p>text</p>");
		Start(page);
		Ui.Run(delegate
		{
			Box.Text = "日本";
			ChooseFromMenu("このページへのリンク");
			// The link engine puts the page path after "link:", with "/" as %2f and spaces as "+".
			Assert.Contains("OpenTab http://www.google.co.jp/search?q=link:" + page.Replace("/", "%2f").Replace(" ", "+"), Logged(() => Enter()));
			ChooseFromMenu("Wikipedia");
			// These bytes differ from the UTF-8 ones above, so each engine applies its own
			// encoding.
			Assert.Contains("OpenTab http://ja.wikipedia.org/wiki/%c6%fc%cb%dc", Logged(() => Enter()));
		});
	}

	[Fact]
	public void KeywordAndHighlightButtonsSearchAndHighlightThePage()
	{
		Start(Ui.Page("a.html", "<p>The quick fox saw a dog. A fox.</p>"));
		Ui.Run(delegate
		{
			// Disabled while the box is empty.
			Assert.False(Item("btnHighlight").Enabled);
			Box.Text = "fox dog";
			Assert.True(Item("btnHighlight").Enabled);
			CommandBarItem[] keywords = Get<CommandBarItem[]>("btnKeyword");
			// Skip(2) passes the search and highlight buttons; one button per word follows, in
			// order.
			Assert.Equal(new[] { "fox", "dog" }, Bar.Items.Cast<CommandBarItem>().Skip(2).Select(i => i.Text));

			// A left click finds the next match and selects it in the page.
			Assert.Equal(new[] { "PageSearch fox next" }, Logged(() => Ui.ClickItem(Bar, keywords[0])));
			Assert.Equal("fox", Host.ActiveTab.View.SelectedText);
			Assert.Contains("fubKeyword", Host.ActiveTab.Document.Content);
			// A right click (button 3) highlights the word instead.
			Assert.Equal(new[] { "PageSearch dog highlight" }, Logged(() => Ui.ClickItem(Bar, keywords[1], 3)));
			Ui.Xdotool("keydown shift");
			// Shift with a left click also highlights a word; on the highlight button it clears.
			Assert.Equal(new[] { "PageSearch fox highlight" }, Logged(() => Ui.ClickItem(Bar, keywords[0])));
			Assert.Equal(new[] { "ClearHighlight tab1" }, Logged(() => Ui.ClickItem(Bar, Item("btnHighlight"))));
			Ui.Xdotool("keyup shift");
			Assert.DoesNotContain("fubHighlight", Host.ActiveTab.Document.Content);
			// A plain click on the highlight button highlights every word, and a right click
			// clears.
			Assert.Equal(new[] { "HighlightKeyword fox dog" }, Logged(() => Ui.ClickItem(Bar, Item("btnHighlight"))));
			Assert.Equal(new[] { "ClearHighlight tab1" }, Logged(() => Ui.ClickItem(Bar, Item("btnHighlight"), 3)));
			// Ctrl+Enter searches the page for the whole keyword; adding Shift highlights it.
			Assert.Equal(new[] { "PageSearch fox dog next" }, Logged(() => Enter(Keys.Control)));
			Assert.Equal(new[] { "PageSearch fox dog highlight" }, Logged(() => Enter(Keys.Control | Keys.Shift)));

			// Hiding both kinds of button leaves only the search button. Showing keyword buttons
			// again gives 3 items: search plus "fox" and "dog".
			ChooseFromMenu("オプション", "ハイライトボタンを表示(&H)");
			ChooseFromMenu("オプション", "キーワードボタンを表示(&K)");
			Assert.Equal(new[] { Item("btnWebSearch") }, Bar.Items.Cast<CommandBarItem>());
			ChooseFromMenu("オプション", "キーワードボタンを表示(&K)");
			Assert.Equal(3, Bar.Items.Count);

			// Emptying the box removes the word buttons.
			Box.Text = "";
			Assert.False(Item("btnHighlight").Enabled);
			Assert.Equal(1, Bar.Items.Count);
		});
	}

	[Fact]
	public void ModuleCommandsFromTheHost()
	{
		Start(Ui.Page("a.html", "<p>fox</p>"));
		Ui.Run(delegate
		{
			Box.Text = "fox";
			// The host's module and command boxes send a command to the plug-in selected by name.
			Host.ModuleBox.SelectedItem = Plugin.PluginName;
			Host.CommandBox.Text = "highlight";
			Assert.Contains("HighlightKeyword fox", Logged(Host.SendCommand));
			Host.CommandBox.Text = "ClearHighlight";
			Assert.Contains("ClearHighlight tab1", Logged(Host.SendCommand));
			Host.CommandBox.Text = "selectengine";
			Host.SendCommand();
			// "selectengine" opens the engine drop-down; "focus" moves focus to the keyword box
			// once messages are pumped.
			Assert.True(Ui.Get<ContextMenuStrip>(Bar, "dropDown").Visible);
			Host.CommandBox.Text = "focus";
			Host.SendCommand();
			Ui.Pump(100);
			Assert.True(Box.Focused);
		});
	}

	[Fact]
	public void SettingsAreKeptAcrossStartsAndSearchXmlIsReloaded()
	{
		Start();
		Ui.Run(delegate
		{
			// The engine, the highlight option and the panel width are changed here and checked
			// after the Restart.
			ChooseFromMenu("Wikipedia");
			ChooseFromMenu("オプション", "ハイライトボタンを表示(&H)");
			Get<Panel>("pnlKeyword").Width = 222;
		});
		Restart();
		Ui.Run(delegate
		{
			Assert.Equal("Wikipedia", Item("btnWebSearch").Text);
			Assert.False(Item("mnHighlight").Checked);
			Assert.Equal(222, Get<Panel>("pnlKeyword").Width);

			// The broken file is picked up while running and reported; with no usable engine,
			// Enter opens no tab.
			File.WriteAllText(Config("search.xml"), "<Search><Engine Caption='broken'>");
			Ui.Pump(() => Ui.Messages.Any(m => m.Contains("Web検索定義ファイルの読み込みに失敗しました")));
			Ui.Pump(1000);
			Box.Text = "fox";
			Assert.DoesNotContain(Logged(() => Enter()), l => l.StartsWith("OpenTab"));

			// A count of 5 fits three engine entries plus the separator and the options entry. The
			// saved index 2, Wikipedia in the default list, now selects the third entry, Three.
			File.WriteAllText(Config("search.xml"), "<Search><Engine Caption='One'><Search>http://one.example/?q=</Search></Engine><Engine/><Engine Caption='Three'><Search>http://three.example/?q=</Search></Engine></Search>");
			Ui.Pump(() => Get<CommandBar>("cmdbarMenu").Items.Count == 5);
			Assert.Contains("OpenTab http://three.example/?q=fox", Logged(() => Enter()));
		});
	}

	/// <summary>
	/// Three engines, of which only the first has a URL.
	/// </summary>
	private const string ThreeEngines = "<Search><Engine Caption='One'><Search>http://one.example/?q=</Search></Engine><Engine Caption='Two'/><Engine Caption='Three'/></Search>";

	[Fact]
	public void AnEngineIndexPastTheLastEngineGoesBackToTheFirstEngine()
	{
		Start();
		Ui.Run(delegate
		{
			// Index 4 in the default list; after the reload with three engines it is past the
			// last, so the first is used.
			ChooseFromMenu("このページへのリンク");
			File.WriteAllText(Config("search.xml"), ThreeEngines);
			Ui.Pump(() => Get<CommandBar>("cmdbarMenu").Items.Count == 5);
			Assert.Equal("One", Item("btnWebSearch").Text);
			Box.Text = "fox";
			Assert.Contains("OpenTab http://one.example/?q=fox", Logged(() => Enter()));
			// Closed before the ini is written, because closing saves the settings and would
			// overwrite it.
			Host.Close();
		});
		// Setting index 4 directly in the ini gives the same fallback at start.
		File.WriteAllText(Config("Searchbar.ini"), "[Setting]\nEngineIndex=4\n");
		Restart();
		Ui.Run(delegate
		{
			Assert.Equal("One", Item("btnWebSearch").Text);
			Box.Text = "fox";
			Assert.Contains("OpenTab http://one.example/?q=fox", Logged(() => Enter()));
		});
	}

	[Fact]
	public void ASearchXmlWithOneEngineOrThatCannotBeReadLoadsAndCloses()
	{
		Start();
		Ui.Run(delegate { Host.Close(); });
		File.WriteAllText(Config("search.xml"), "<Search><Engine Caption='One'><Search>http://one.example/?q=</Search></Engine></Search>");
		Restart();
		Ui.Run(delegate
		{
			// A file with a single engine loads with no failure in the log.
			Assert.DoesNotContain(Ui.Log(Host), l => l.Contains("failed"));
			Box.Text = "fox";
			Assert.Contains("OpenTab http://one.example/?q=fox", Logged(() => Enter()));
			Host.Close();
		});
		// An unreadable file together with DirectSearch on: the load reports the message, and the
		// host still closes without logging a failure.
		File.WriteAllText(Config("search.xml"), "<Search><Engine Caption='One'>");
		File.WriteAllText(Config("Searchbar.ini"), "[Setting]\nDirectSearch=1\n");
		Restart();
		Ui.Run(delegate
		{
			Assert.Contains(Ui.Messages, m => m.Contains("Web検索定義ファイルの読み込みに失敗しました"));
			Assert.DoesNotContain(Ui.Log(Host), l => l.Contains("failed"));
			Host.Close();
		});
	}

	[Fact]
	public void AKeywordFromTheHistoryKeepsTheBoxAndItsButtons()
	{
		Start();
		Ui.Run(delegate
		{
			SearchAgainFromTheHistory(Box, Bar);
			Assert.True(Item("btnHighlight").Enabled);
			// SetKeyword called from outside leaves the same box and buttons as picking from the
			// history.
			Plugin.SetKeyword("fig");
			AssertKeyword(Box, Bar, "fig");
		});
	}

	[Fact]
	public void DroppedTextReplacesTheBoxOrIsAppendedWithCtrl()
	{
		Start();
		Ui.Run(delegate
		{
			// The plug-in's drag handlers, called with a built DragEventArgs.
			DropReplacesOrAppends(Box, "cmbKeyword_DragOver", "cmbKeyword_DragDrop");
		});
	}
}
