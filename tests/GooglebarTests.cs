/*
 * Tests that drive the Googlebar plug-in through controls fetched by name, running each step on
 * the UI thread through Ui.Run. Each step compares the host calls collected by Logged with
 * expected command strings. Some tests close the host and call Restart so that the plug-in reads
 * its settings again, either the ones it saved itself or an INI file written into its config
 * folder between the two runs.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using fubPlugin;
using Xunit;

public class GooglebarTests : PluginTest
{
	public GooglebarTests() : base("Googlebar") { }

	private ComboBox Box { get { return Get<ComboBox>("cmbKeyword"); } }
	private CommandBar Bar { get { return Get<CommandBar>("tbSearch"); } }
	private CommandBarItem Item(string name) { return Get<CommandBarItem>(name); }

	[Fact]
	public void WebSearchOpensATabAtTheSearchUrl()
	{
		Start();
		Ui.Run(delegate
		{
			// Enter on an empty box makes no host call; "old" is then entered first so that the
			// history order can be checked afterwards.
			Assert.Empty(Logged(() => Enter()));
			Box.Text = "old";
			Enter();
			Box.Text = "日本 語";
			// The keyword is UTF-8 encoded, each byte as lowercase %xx and the space as +, then
			// appended to the default search URL.
			Assert.Equal(new[] { "OpenTab http://www.google.co.jp/search?hl=ja&lr=lang_ja&num=100&q=%e6%97%a5%e6%9c%ac+%e8%aa%9e" }, Logged(() => Ui.ClickItem(Bar, Item("btnWebSearch"))));
			// The newest keyword heads the history, so "日本 語" comes before "old".
			Assert.Equal(new[] { "日本 語", "old" }, Box.Items.Cast<string>());
			Assert.Equal("日本 語", Host.PageSearchKeyword);
		});
		Ui.Run(delegate { Host.Close(); });
		// A URL key under [Setting] in Googlebar.ini is read at restart and replaces the default
		// search URL, so "fox" is appended to it as it stands.
		File.WriteAllText(Config("Googlebar.ini"), "[Setting]\nURL=http://search.example/find?query=\n");
		Restart();
		Ui.Run(delegate
		{
			Box.Text = "fox";
			Assert.Equal(new[] { "OpenTab http://search.example/find?query=fox" }, Logged(() => Enter()));
		});
	}

	[Fact]
	public void KeywordAndHighlightButtonsSearchAndHighlightThePage()
	{
		Start(Ui.Page("a.html", "<p>The quick fox saw a dog. A fox.</p>"));
		Ui.Run(delegate
		{
			Box.Text = "fox dog";
			CommandBarItem[] keywords = Get<CommandBarItem[]>("btnKeyword");
			// The bar holds two fixed items, followed by one keyword button for each word of the
			// box text.
			Assert.Equal(new[] { "fox", "dog" }, Bar.Items.Cast<CommandBarItem>().Skip(2).Select(i => i.Text));
			Assert.Equal(new[] { "PageSearch fox next" }, Logged(() => Ui.ClickItem(Bar, keywords[0])));
			Assert.Equal("fox", Host.ActiveTab.View.SelectedText);
			Assert.Equal(new[] { "PageSearch dog highlight" }, Logged(() => Ui.ClickItem(Bar, keywords[1], 3)));
			Assert.Equal(new[] { "HighlightKeyword fox dog" }, Logged(() => Ui.ClickItem(Bar, Item("btnHighlight"))));
			Assert.Contains("fubKeyword", Host.ActiveTab.Document.Content);
			// While shift is held, a keyword button logs a highlight search and the highlight
			// button clears the active tab's highlight; the key is released before the next
			// checks.
			Ui.Xdotool("keydown shift");
			Assert.Equal(new[] { "PageSearch fox highlight" }, Logged(() => Ui.ClickItem(Bar, keywords[0])));
			Assert.Equal(new[] { "ClearHighlight tab1" }, Logged(() => Ui.ClickItem(Bar, Item("btnHighlight"))));
			Ui.Xdotool("keyup shift");
			Assert.DoesNotContain("fubHighlight", Host.ActiveTab.Document.Content);
			Assert.Equal(new[] { "ClearHighlight tab1" }, Logged(() => Ui.ClickItem(Bar, Item("btnHighlight"), 3)));
			Assert.Equal(new[] { "PageSearch fox dog next" }, Logged(() => Enter(Keys.Control)));
			Assert.Equal(new[] { "PageSearch fox dog highlight" }, Logged(() => Enter(Keys.Control | Keys.Shift)));
			// A box holding only a space has no words, so highlighting is disabled and only the
			// two fixed bar items remain.
			Box.Text = " ";
			Assert.False(Item("btnHighlight").Enabled);
			Assert.Equal(2, Bar.Items.Count);
		});
	}

	[Fact]
	public void NavigatingToTheEnginesPagesTakesTheirKeyword()
	{
		Start(Ui.Page("a.html", "<p>text</p>"));
		Ui.Run(delegate
		{
			// The q value is URL-decoded with + read as a space, and only pages of the engine's
			// host change the box; the other host leaves "dog" in place.
			Host.Navigate("http://www.google.co.jp/search?hl=ja&q=%E6%97%A5%E6%9C%AC+fox&num=100");
			Assert.Equal("日本 fox", Box.Text);
			Host.Navigate("http://www.google.co.jp/search?aq=x&hq=y&q=dog");
			Assert.Equal("dog", Box.Text);
			Host.Navigate("http://other.example/search?q=cat");
			Assert.Equal("dog", Box.Text);
			Host.ExecCommand("GoBack");
			Host.OpenTab("http://www.google.co.jp/search?q=owl");
			Assert.Equal("owl", Box.Text);
		});
	}

	[Fact]
	public void TheBoxWidthIsKeptAndDroppedTextReplacesOrAppends()
	{
		Start();
		Ui.Run(delegate
		{
			// The width set here must come back after Restart, which shows the panel width is
			// saved.
			Get<Panel>("pnlKeyword").Width = 205;
			DropReplacesOrAppends(Box, "cmbKeyword_DragOver", "cmbKeyword_DragDrop");
		});
		Restart();
		Ui.Run(() => Assert.Equal(205, Get<Panel>("pnlKeyword").Width));
	}

	[Fact]
	public void AKeywordFromTheHistoryKeepsTheBoxAndItsButtons()
	{
		Start();
		Ui.Run(delegate
		{
			SearchAgainFromTheHistory(Box, Bar);
			// Entering "fig" in the Searchbar plug-in must also update the Googlebar box and its
			// keyword buttons.
			Ui.Get<ComboBox>(Ui.Plugin(Host, "Searchbar"), "cmbKeyword").Text = "fig";
			Ui.Call(Ui.Plugin(Host, "Searchbar"), "ProcessDialogKey", Keys.Return);
			AssertKeyword(Box, Bar, "fig");
		});
	}
}
