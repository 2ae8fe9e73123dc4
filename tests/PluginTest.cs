using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using fub;
using fubPlugin;

/// <summary>A plug-in inside the browser stand-in, started as fub.exe starts it.</summary>
public abstract class PluginTest : IDisposable
{
	protected MainForm Host;
	protected PluginBase Plugin;
	private readonly string typeName;

	protected PluginTest(string typeName)
	{
		this.typeName = typeName;
		Ui.Messages.Clear();
		Ui.Answer = DialogResult.OK;
	}

	protected void Start(params string[] pages)
	{
		Ui.Run(delegate { Host = Ui.StartHost(pages); Plugin = Ui.Plugin(Host, typeName); });
	}

	/// <summary>Closes the browser, which saves the settings, and starts it again.</summary>
	protected void Restart(params string[] pages)
	{
		Ui.Run(delegate
		{
			Host.Close();
			Host = Ui.Restart(pages);
			Plugin = Ui.Plugin(Host, typeName);
		});
	}

	public void Dispose()
	{
		Ui.Run(delegate { if (Host != null && !Host.IsDisposed) Host.Close(); });
	}

	protected T Get<T>(string name) { return Ui.Get<T>(Plugin, name); }

	protected object Call(string name, params object[] args) { return Ui.Call(Plugin, name, args); }

	/// <summary>The log lines the action adds.</summary>
	protected string[] Logged(Action action)
	{
		int from = Host.Log.Items.Count;
		action();
		Ui.Pump(100);
		return Ui.Log(Host, from).ToArray();
	}

	/// <summary>Drops text on the box without Ctrl, which replaces its text, then with Ctrl, which appends.</summary>
	protected void DropReplacesOrAppends(Control box, string overHandler, string dropHandler)
	{
		box.Text = "fox";
		Drop(box, overHandler, dropHandler, " dog ", false);
		Xunit.Assert.Equal("dog", box.Text);
		Drop(box, overHandler, dropHandler, "cat", true);
		Xunit.Assert.Equal("dog cat", box.Text);
	}

	/// <summary>Drops text on a box, as a drag from another window does, with Ctrl held or not.</summary>
	private void Drop(Control box, string overHandler, string dropHandler, string text, bool ctrl)
	{
		if (ctrl) Ui.Xdotool("keydown ctrl");
		try
		{
			DragEventArgs e = new DragEventArgs(new DataObject(DataFormats.Text, text), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
			Call(overHandler, box, e);
			Call(dropHandler, box, e);
		}
		finally
		{
			if (ctrl) Ui.Xdotool("keyup ctrl");
		}
	}

	/// <summary>Searches "fig", then "old", then picks "fig" from the box's history and searches it again.</summary>
	protected void SearchAgainFromTheHistory(ComboBox box, CommandBar bar)
	{
		box.Text = "fig";
		Enter();
		box.Text = "old";
		Enter();
		box.SelectedIndex = 1;
		Enter();
		AssertKeyword(box, bar, "fig");
	}

	/// <summary>The box shows the keyword and the bar has a button for each of its words, after the search and highlight buttons.</summary>
	protected static void AssertKeyword(ComboBox box, CommandBar bar, string keyword)
	{
		Xunit.Assert.Equal(keyword, box.Text);
		Xunit.Assert.Equal(keyword.Split(' '), bar.Items.Cast<CommandBarItem>().Skip(2).Select(i => i.Text));
	}

	/// <summary>Presses Enter in the plug-in with modifier keys, as the form hands it to ProcessDialogKey.</summary>
	protected void Enter(Keys modifiers = Keys.None)
	{
		Call("ProcessDialogKey", Keys.Return | modifiers);
	}

	protected string Config(string file)
	{
		return Path.Combine(Path.Combine(Path.Combine(Ui.Folder, "Config"), Plugin.GetType().Name), file);
	}
}
