using System.IO;
using System.Linq;
using System.Windows.Forms;
using fubPlugin;
using Xunit;

/// <summary>The browser stand-in's part of the plug-ins' jobs: tabs, addresses, the view of highlights, frames.</summary>
public class HostTests : PluginTest
{
	public HostTests() : base("Grepbar") { }

	private ListView List { get { return Get<ListView>("lvGrep"); } }

	private void Grep(string words)
	{
		Get<TextBox>("txtGrep").Text = words;
		Call("txtGrep_KeyPress", null, new KeyPressEventArgs('\r'));
	}

	private void ClearGrep()
	{
		Ui.ClickItem(Get<CommandBar>("tbGrep"), Get<CommandBarItem>("btnClear"));
	}

	[Fact]
	public void ClosingATabLeavesANeighbourSelectedAndShown()
	{
		Start(Ui.Page("a.html", "<p>first</p>"), Ui.Page("b.html", "<p>second</p>"), Ui.Page("c.html", "<p>third</p>"));
		Ui.Run(delegate
		{
			MenuItem close = Host.Menu.MenuItems[0].MenuItems[0];
			close.PerformClick();
			Ui.Pump(200);
			Assert.Equal(1, Host.TabView.SelectedIndex);
			Assert.True(Host.ActiveTab.View.Visible);
			Assert.StartsWith("second", Host.ActiveTab.View.Text);
			Host.TabView.SelectedIndex = 0;
			close.PerformClick();
			Ui.Pump(200);
			Assert.True(Host.ActiveTab.View.Visible);
			Assert.StartsWith("second", Host.ActiveTab.View.Text);
			close.PerformClick();
			Ui.Pump(200);
			Assert.Null(Host.ActiveTab);
		});
	}

	[Fact]
	public void ARelativePageGetsItsAbsolutePathAndTextThatIsNoAddressIsNotNavigated()
	{
		string page = Ui.Page("a.html", "<p>first</p>");
		string folder = Directory.GetCurrentDirectory();
		Directory.SetCurrentDirectory(Path.GetDirectoryName(page));
		try { Start("a.html"); }
		finally { Directory.SetCurrentDirectory(folder); }
		Ui.Run(delegate
		{
			Assert.Equal(page, Host.ActiveTab.URL);
			Host.Address.Text = "foo bar";
			Assert.Equal(new[] { "Not an address: foo bar" }, Logged(() => Host.Navigate(Host.Address.Text)));
			Assert.Equal(page, Host.ActiveTab.URL);
		});
	}

	[Fact]
	public void ClearedHighlightsLeaveTheViewInItsOwnColours()
	{
		Start(Ui.Page("a.html", "<p>The fox</p>"));
		Ui.Run(delegate
		{
			RichTextBox view = Host.ActiveTab.View;
			Grep("fox");
			ClearGrep();
			view.Select(4, 3);
			Assert.Equal(view.ForeColor.ToArgb(), view.SelectionColor.ToArgb());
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
			Grep("apple");
			Assert.Equal("3 件見つかりました", Get<Label>("lblGrep").Text);
			Assert.All(List.Items.Cast<ListViewItem>(), i => Assert.Equal("tab1", i.SubItems[2].Text));
			Assert.Equal(new[] { "SelectRange tab1 apple" }, Logged(() => List.Items[1].Selected = true));
			RichTextBox view = Host.ActiveTab.View;
			Assert.Equal("apple", view.SelectedText);
			Assert.Equal(view.Text.IndexOf("apple", view.Text.IndexOf("apple") + 1), view.SelectionStart);
			Assert.Contains("One apple", view.Text);
			ClearGrep();
			view.Select(view.Text.LastIndexOf("apple"), 5);
			Assert.Equal(view.ForeColor.ToArgb(), view.SelectionColor.ToArgb());
		});
	}
}
