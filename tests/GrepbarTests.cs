/*
 * Tests that run the Grepbar plug-in over three pages or a frameset. Each step sets the range
 * combo and the words, then sends Enter through the box's key-press handler. The checks cover the
 * hit-count label, the preview column, the highlight markup left in the page content and the
 * selection in each tab's view. Kept settings are checked across Restart, including a stored range
 * the plug-in does not take.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using fubPlugin;
using Xunit;

public class GrepbarTests : PluginTest
{
	public GrepbarTests() : base("Grepbar") { }

	private TextBox Box { get { return Get<TextBox>("txtGrep"); } }
	private ListView List { get { return Get<ListView>("lvGrep"); } }
	private string Label { get { return Get<Label>("lblGrep").Text; } }
	private CommandBarItem Item(string name) { return Get<CommandBarItem>(name); }

	private void StartWithPages()
	{
		// "fox dog" gives five hits: one.html has "fox" twice and "dog" once, two.html has none,
		// and three.html has "Dog" and "FOX", which match regardless of case.
		Start(Ui.Page("one.html", "<p>fox at start</p>\n<p>A long line where the fox jumps over the lazy dog and on</p>"),
			Ui.Page("two.html", "<p>No such words here.</p>"),
			Ui.Page("three.html", "<div>Dog and FOX</div>"));
	}

	private void Grep(string words, int range)
	{
		Get<ComboBox>("cmbGrepType").SelectedIndex = range;
		Box.Text = words;
		Call("txtGrep_KeyPress", Box, new KeyPressEventArgs('\r'));
	}

	/// <summary>
	/// Previews are the second column of each list row.
	/// </summary>
	private string[] Previews { get { return List.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToArray(); } }

	[Fact]
	public void GrepListsAndHighlightsEveryHitInTheChosenTabs()
	{
		StartWithPages();
		Ui.Run(delegate
		{
			Grep("fox dog", 0);
			Assert.Equal("5 件見つかりました", Label);
			Assert.Equal(new[] { "fox at start", "the fox jumps over the lazy d", "lazy dog and on", "Dog and FOX", "and FOX" }, Previews);
			string one = Host.Tabs[0].Document.Content;
			// Each word gets its own highlight colour: the first word #ffff66 and the second
			// #a0ffff.
			Assert.Contains("style='background-color:#ffff66; color:black;'>fox</span>", one);
			Assert.Contains("style='background-color:#a0ffff; color:black;'>dog</span>", one);
			Assert.Contains("#ffff66; color:black;'>FOX</span>", Host.Tabs[2].Document.Content);

			Host.TabView.SelectedIndex = 1;
			Grep("fox", 1);
			Assert.Equal("1 件見つかりました", Label);
			// The new grep has removed the highlights that the earlier one left in tab 0.
			Assert.DoesNotContain("fubHighlight", Host.Tabs[0].Document.Content);
			Host.TabView.SelectedIndex = 0;
			Grep("fox", 2);
			Assert.Equal("1 件見つかりました", Label);
			Host.TabView.SelectedIndex = 0;
			Grep("fox", 3);
			// With "fox", tab 0 alone holds two hits and tab 2 one, which is what these counts
			// come from.
			Assert.Equal("2 件見つかりました", Label);
			Host.TabView.SelectedIndex = 2;
			Grep("fox", 2);
			Assert.Equal("該当無し", Label);
			Grep("cat", 0);
			Assert.Equal("該当無し", Label);
			Assert.Empty(List.Items);
			// Words made only of spaces give no hits.
			Grep("  ", 0);
			Assert.Equal("該当無し", Label);
		});
	}

	[Fact]
	public void UpAndDownGoThroughTheHitsAndSelectThemInTheirTabs()
	{
		StartWithPages();
		Ui.Run(delegate
		{
			// Down with an empty list selects nothing and adds no rows.
			Ui.ClickItem(Get<CommandBar>("tbGrep"), Item("btnDown"));
			Assert.Empty(List.Items);
			Box.Text = "fox";
			Ui.ClickItem(Get<CommandBar>("tbGrep"), Item("btnSearch"));
			// A search selects the first hit, and that selects the word in its tab.
			Assert.Equal(0, List.SelectedIndices[0]);
			Assert.Equal("fox", Host.Tabs[0].View.SelectedText);
			CommandBar bar = Get<CommandBar>("tbGrep");
			Ui.ClickItem(bar, Item("btnDown"));
			Ui.ClickItem(bar, Item("btnDown"));
			// Hits run by tab and then by position, so the third hit lies in tab 2 and that tab
			// becomes active.
			Assert.Equal(2, List.SelectedIndices[0]);
			Assert.Equal(2, Host.TabView.SelectedIndex);
			Assert.Equal("FOX", Host.Tabs[2].View.SelectedText);
			// Down at the last hit stays on it.
			Ui.ClickItem(bar, Item("btnDown"));
			Assert.Equal(2, List.SelectedIndices[0]);
			Ui.ClickItem(bar, Item("btnUp"));
			Assert.Equal(1, List.SelectedIndices[0]);
			Assert.Equal(0, Host.TabView.SelectedIndex);
			// The second "fox" starts at 35: "fox at start" is 12 characters, plus 1 for the line
			// break, plus 22 for "A long line where the ".
			Assert.Equal(35, Host.Tabs[0].View.SelectionStart);
		});
	}

	[Fact]
	public void ClearEmptiesTheListAndRemovesTheHighlights()
	{
		StartWithPages();
		Ui.Run(delegate
		{
			Grep("fox", 0);
			Ui.ClickItem(Get<CommandBar>("tbGrep"), Item("btnClear"));
			Assert.Empty(List.Items);
			Assert.Equal("", Label);
			// Clear empties the list and the label and takes the highlights out of every tab.
			Assert.DoesNotContain(Host.Tabs, t => t.Document.Content.Contains("fubHighlight"));
		});
	}

	[Fact]
	public void GrepSearchesTheFramesAndSelectsAHitInItsFrame()
	{
		string left = Ui.Page("left.html", "<p>An apple and an apple.</p>");
		Ui.Page("right.html", "<p>One apple</p>");
		string frameset = Path.Combine(Path.GetDirectoryName(left), "frames.html");
		File.WriteAllText(frameset, "<html><frameset cols='50%,50%'><frame src='left.html'><frame src=\"right.html\"></frameset></html>");
		Start(frameset);
		Ui.Run(delegate
		{
			Grep("apple", 0);
			Assert.Equal("3 件見つかりました", Label);
			// Frames belong to their page's tab, so all three hits report tab1.
			Assert.All(List.Items.Cast<ListViewItem>(), i => Assert.Equal("tab1", i.SubItems[2].Text));
			Assert.Equal(new[] { "SelectRange tab1 apple" }, Logged(() => List.Items[1].Selected = true));
			RichTextBox view = Host.ActiveTab.View;
			Assert.Equal("apple", view.SelectedText);
			// The second hit is the second "apple" of the left frame, and the view text holds both
			// frames' text.
			Assert.Equal(view.Text.IndexOf("apple", view.Text.IndexOf("apple") + 1), view.SelectionStart);
			Assert.Contains("One apple", view.Text);
			Ui.ClickItem(Get<CommandBar>("tbGrep"), Item("btnClear"));
			view.Select(view.Text.LastIndexOf("apple"), 5);
			// After Clear, the right frame's "apple" is back in the view's plain text colour.
			Assert.Equal(view.ForeColor.ToArgb(), view.SelectionColor.ToArgb());
		});
	}

	[Fact]
	public void TheRangeAndTheWordsAreKeptAndDroppedTextReplacesOrAppends()
	{
		StartWithPages();
		Ui.Run(delegate
		{
			Get<ComboBox>("cmbGrepType").SelectedIndex = 3;
			DropReplacesOrAppends(Box, "txtGrep_DragOver", "txtGrep_DragDrop");
		});
		// The range index 3 and the box text left by the drop, "dog cat", must both survive the
		// restart.
		Restart();
		Ui.Run(delegate
		{
			Assert.Equal(3, Get<ComboBox>("cmbGrepType").SelectedIndex);
			Assert.Equal("dog cat", Box.Text);
		});
		Ui.Run(delegate { Host.Close(); });
		// A GrepType of 7 is not taken, and the combo comes back at index 0.
		File.WriteAllText(Config("Grepbar.ini"), "[Setting]\nGrepType=7\n");
		Restart();
		Ui.Run(() => Assert.Equal(0, Get<ComboBox>("cmbGrepType").SelectedIndex));
	}
}
