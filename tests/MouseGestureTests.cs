/*
 * Drives the mouse gesture plug-in with real pointer input from xdotool, then checks the host's
 * log, the status bar and the saved settings file. StartWithSettings writes a known
 * MouseGesture.xml between two host runs so the restarted plug-in reads it. The gesture tests hold
 * the right button and move by relative steps. The settings test works the dialog through Ui.When
 * timers, which act from inside each modal loop, and checks what OK writes. Side buttons are
 * handed straight to the host's message filter.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class MouseGestureTests : PluginTest
{
	public MouseGestureTests() : base("MouseGesture") { }

	/// <summary>
	/// The stroke test crosses the sensitivity of 30 with moves of 25 and 10. While a drag is in
	/// progress, the status bar shows the Text of the gesture entry that matches.
	/// </summary>
	private const string Settings = "<MouseGestureSetting>\r\n"
		+ "\t<XButton1 Tag=\"LeftTab\" Text=\"左のタブ\"/>\r\n\t<XButton2 Tag=\"RightTab\" Text=\"右のタブ\"/>\r\n"
		+ "\t<LeftClickWithRightButton Tag=\"GoBack\" Text=\"戻る\"/>\r\n\t<RightClickWithLeftButton Tag=\"GoForward\" Text=\"進む\"/>\r\n"
		+ "\t<WheelWithRightButton>1</WheelWithRightButton>\r\n\t<WheelWithAltKey>3</WheelWithAltKey>\r\n"
		+ "\t<UseMouseGesture>True</UseMouseGesture>\r\n\t<MouseGestureSensitivity>30</MouseGestureSensitivity>\r\n"
		+ "\t<MouseGestures>\r\n\t\t<MouseGesture Command=\"2\" Text=\"ページ末尾\" Tag=\"PageBottom\" />\r\n"
		+ "\t\t<MouseGesture Command=\"26\" Text=\"右のタブ\" Tag=\"RightTab\" />\r\n\t</MouseGestures>\r\n</MouseGestureSetting>\r\n";

	/// <summary>Starts the browser with the settings file in place and two pages, the pointer on the page.</summary>
	private void StartWithSettings()
	{
		// Start runs first so Plugin is set, which Config needs to build the path. The host is
		// then closed because closing saves settings, and a save after the write below would
		// replace the file.
		Start();
		Ui.Run(delegate { Host.Close(); });
		File.WriteAllText(Config("MouseGesture.xml"), Settings);
		Restart(Ui.Page("a.html", "<p>first</p>"), Ui.Page("b.html", "<p>second</p>"));
		Ui.Run(delegate
		{
			// A point inside the page view, so the button presses that follow land on the page.
			Point center = Host.ActiveTab.View.PointToScreen(new Point(200, 150));
			Ui.Xdotool("mousemove " + center.X + " " + center.Y);
		});
	}

	/// <summary>
	/// The status strip's first item, where the matched gesture's name is shown in brackets during
	/// a drag.
	/// </summary>
	private string Status { get { return Host.Controls.OfType<StatusStrip>().Single().Items[0].Text; } }

	[Fact]
	public void ARightButtonDragRunsTheMatchedGestureAndShowsItsName()
	{
		StartWithSettings();
		Ui.Run(delegate
		{
			string[] log = Logged(delegate
			{
				// Moving down 40 passes the distance of 30, so the status names the first entry. A
				// further 40 to the right extends the strokes, and the status switches to the
				// second entry.
				Ui.Xdotool("mousedown 3");
				Ui.Xdotool("mousemove_relative 0 40");
				Assert.Equal("[ページ末尾]", Status);
				Ui.Xdotool("mousemove_relative 40 0");
				Assert.Equal("[右のタブ]", Status);
				Ui.Xdotool("mouseup 3");
			});
			// Only the gesture matched at release runs; the match shown partway through logs
			// nothing.
			Assert.Equal(new[] { "ExecCommand RightTab" }, log);
			// With two tabs open, the right-tab command is expected to leave the first tab
			// selected.
			Assert.Equal(0, Host.TabView.SelectedIndex);
			// The status is cleared once the button is released.
			Assert.Equal("", Status);

			log = Logged(delegate { Ui.Xdotool("mousedown 3"); Ui.Xdotool("mousemove_relative 0 40"); Ui.Xdotool("mouseup 3"); });
			// A down stroke alone runs the page-bottom entry, logged as a scroll whose position
			// suffix varies, hence StartsWith.
			Assert.Single(log, l => l.StartsWith("PageScroll bottom at "));

			// An up stroke matches no entry, so the release shows the page's context menu instead.
			// Escape closes it so it doesn't catch later input.
			log = Logged(delegate { Ui.Xdotool("mousedown 3"); Ui.Xdotool("mousemove_relative 0 -40"); Ui.Xdotool("mouseup 3"); });
			Assert.Equal(new[] { "ContextMenu" }, log);
			Ui.Xdotool("key Escape");
		});
	}

	[Fact]
	public void StrokesCountPastTheDistanceAndRepeatsCollapse()
	{
		StartWithSettings();
		Ui.Run(delegate
		{
			Ui.Xdotool("mousedown 3");
			// 25 is under the distance of 30, so no stroke is recorded yet.
			Ui.Xdotool("mousemove_relative 0 25");
			Assert.Equal("", Status);
			// The total reaches 35, which records a down stroke. The next 40 down repeats that
			// direction and folds into the same stroke, so the right move yields down-right.
			Ui.Xdotool("mousemove_relative 0 10");
			Ui.Xdotool("mousemove_relative 0 40");
			Ui.Xdotool("mousemove_relative 40 0");
			Assert.Equal("[右のタブ]", Status);
			Assert.Equal(new[] { "ExecCommand RightTab" }, Logged(() => Ui.Xdotool("mouseup 3")));
		});
	}

	/// <summary>Draws a gesture with the right button on a control: moves of (dx, dy).</summary>
	private static void Draw(Control control, params int[] moves)
	{
		// Starts 50 pixels up and left of the center, leaving room for the 60-pixel moves the
		// tests draw.
		Point center = control.PointToScreen(new Point(control.Width / 2 - 50, control.Height / 2 - 50));
		Ui.Xdotool("mousemove " + center.X + " " + center.Y);
		Ui.Xdotool("mousedown 3");
		// moves holds dx, dy pairs; "--" keeps xdotool from reading a negative step as an option.
		for (int i = 0; i < moves.Length; i += 2) Ui.Xdotool("mousemove_relative -- " + moves[i] + " " + moves[i + 1]);
		Ui.Xdotool("mouseup 3");
	}

	private static void Pick(ContextMenu menu, string text)
	{
		// Clicks the first entry whose text matches exactly; First throws if none does.
		menu.MenuItems.Cast<MenuItem>().First(i => i.Text == text).PerformClick();
	}

	/// <summary>Opens the settings dialog from the host's menu; act runs inside it.</summary>
	private void Setting(Action<Form> act)
	{
		// Cleared so a failure left by an earlier dialog isn't rethrown here.
		Ui.Failure = null;
		// Registered before the click, because PerformClick below opens the dialog modally and
		// returns only once it closes.
		Ui.When("CMouseGestureSettingForm", act);
		// The host's second top menu, then the plug-in's entry by name, then that entry's first
		// item.
		Host.Menu.MenuItems[1].MenuItems.Cast<MenuItem>().First(i => i.Text == Plugin.PluginName).MenuItems[0].PerformClick();
		// When catches an exception from act and closes the dialog so this call returns; the
		// exception is rethrown here to fail the test.
		if (Ui.Failure != null) throw new Exception("in the dialog", Ui.Failure);
	}

	/// <summary>In the settings dialog: New, draw the gesture, pick the command, add, close.</summary>
	private static void AddGesture(Form settings, string command, params int[] moves)
	{
		// Armed before Add opens the gesture window modally; the label is the area the gesture is
		// drawn on.
		Ui.When("CGestureForm", delegate(Form gesture)
		{
			Draw(Ui.Get<Label>(gesture, "lblGesture"), moves);
			Pick(Ui.Get<ContextMenu>(gesture, "cmnCommand"), command);
			Ui.Get<Button>(gesture, "btnOK").PerformClick();
			Ui.Get<Button>(gesture, "btnCancel").PerformClick();
		});
		Ui.Get<Button>(settings, "btnAdd").PerformClick();
	}

	private static string[] Rows(Form settings)
	{
		// Each row as gesture text, a space and the command column, e.g. "↓→ 戻る".
		return Ui.Get<ListView>(settings, "lvGestures").Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text).ToArray();
	}

	[Fact]
	public void TheSettingsDialogSetsActionsAndGesturesAndOkWritesTheFile()
	{
		Start(Ui.Page("a.html", "<p>first</p>"));
		Ui.Run(delegate
		{
			Setting(delegate(Form settings)
			{
				// Sets the dialog's chosen-button field to 0 without a click. The pick below then
				// assigns to that button, which the saved file shows as XButton1.
				Ui.Set(settings, "m_ClickedButton", 0);
				Pick(Ui.Get<ContextMenu>(settings, "cmnCommand"), "左のタブ");
				Ui.Get<ComboBox>(settings, "cmbWheelWithRightButton").SelectedIndex = 2;
				Ui.Get<ComboBox>(settings, "cmbWheelWithAltKey").SelectedIndex = 3;
				TextBox distance = Ui.Get<TextBox>(settings, "txtMouseGestureSensitivity");
				// One CancelEventArgs is reused, so Cancel must be reset before the second check;
				// 101 is rejected and 40 accepted.
				System.ComponentModel.CancelEventArgs check = new System.ComponentModel.CancelEventArgs();
				distance.Text = "101";
				Ui.Call(settings, "txtMouseGestureSensitivity_Validating", distance, check);
				Assert.True(check.Cancel);
				distance.Text = "40";
				check.Cancel = false;
				Ui.Call(settings, "txtMouseGestureSensitivity_Validating", distance, check);
				Assert.False(check.Cancel);

				// Both adds draw down 60 then right 60. The second is refused with a duplicate
				// message, and the list keeps the first command.
				AddGesture(settings, "戻る", 0, 60, 60, 0);
				AddGesture(settings, "進む", 0, 60, 60, 0);
				Assert.Contains("追加できませんでした: このジェスチャーは既に使用されています。", Ui.Messages);
				AddGesture(settings, "再読み込み", 0, -60);
				Assert.Equal(new[] { "↑ 再読み込み", "↓→ 戻る" }, Rows(settings));

				ListView list = Ui.Get<ListView>(settings, "lvGestures");
				// Update opens the gesture window for the selected row; only its command is
				// changed here, and the strokes are kept.
				list.Items[0].Selected = true;
				Ui.When("CGestureForm", delegate(Form gesture)
				{
					Pick(Ui.Get<ContextMenu>(gesture, "cmnCommand"), "進む");
					Ui.Get<Button>(gesture, "btnOK").PerformClick();
				});
				Ui.Get<Button>(settings, "btnUpdate").PerformClick();
				Assert.Equal(new[] { "↑ 進む", "↓→ 戻る" }, Rows(settings));
				// Row 0 is still selected, so Delete removes the row just updated.
				Ui.Get<Button>(settings, "btnDelete").PerformClick();
				Assert.Equal(new[] { "↓→ 戻る" }, Rows(settings));
				Ui.Get<Button>(settings, "btnOK").PerformClick();
			});
			// Read after the dialog closes, since OK wrote the file; the kept down-right gesture
			// carries Command 26.
			string file = File.ReadAllText(Config("MouseGesture.xml"));
			Assert.Contains("<XButton1 Tag=\"LeftTab\" Text=\"左のタブ\"/>", file);
			Assert.Contains("<MouseGestureSensitivity>40</MouseGestureSensitivity>", file);
			Assert.Contains("<MouseGesture Command=\"26\" Text=\"戻る\" Tag=\"GoBack\" />", file);

			// A second opening in the same run adds gestures as the first did.
			Setting(delegate(Form settings)
			{
				Assert.Equal(new[] { "↓→ 戻る" }, Rows(settings));
				// Cleared so the check below sees only what this add reports. Deleting first frees
				// the same strokes for reuse.
				Ui.Messages.Clear();
				Ui.Get<ListView>(settings, "lvGestures").Items[0].Selected = true;
				Ui.Get<Button>(settings, "btnDelete").PerformClick();
				AddGesture(settings, "右のタブ", 0, 60, 60, 0);
				Assert.Empty(Ui.Messages);
				Assert.Equal(new[] { "↓→ 右のタブ" }, Rows(settings));
				Ui.Get<Button>(settings, "btnOK").PerformClick();
			});
		});
		// A fresh host reads the saved file, and drawing down-right on the page runs the saved
		// right-tab command.
		Restart(Ui.Page("a.html", "<p>first</p>"));
		Ui.Run(delegate
		{
			Point center = Host.ActiveTab.View.PointToScreen(new Point(200, 150));
			Ui.Xdotool("mousemove " + center.X + " " + center.Y);
			Assert.Equal(new[] { "ExecCommand RightTab" }, Logged(() => Draw(Host.ActiveTab.View, 0, 60, 60, 0)));
		});
	}

	private void SideButton(int msg, int button)
	{
		// 0x020B and 0x020C are WM_XBUTTONDOWN and WM_XBUTTONUP, and the high word of wParam
		// (button << 16) names side button 1 or 2. The filter must report the message as handled.
		Message m = Message.Create(Host.ActiveTab.View.Handle, msg, new IntPtr(button << 16), IntPtr.Zero);
		Assert.True(Host.PreFilterMessage(ref m));
	}

	[Fact]
	public void MouseActionsRunTheirCommandsAndSuppressTheContextMenu()
	{
		StartWithSettings();
		Ui.Run(delegate
		{
			// A left click while right is held runs one action, and a right click while left is
			// held runs the other; no context menu is logged.
			Assert.Equal(new[] { "ExecCommand GoBack" }, Logged(delegate { Ui.Xdotool("mousedown 3"); Ui.Xdotool("click 1"); Ui.Xdotool("mouseup 3"); }));
			Assert.Equal(new[] { "ExecCommand GoForward" }, Logged(delegate { Ui.Xdotool("mousedown 1"); Ui.Xdotool("click 3"); Ui.Xdotool("mouseup 1"); }));
			// Mono's X11 driver sends no messages for side buttons, so they are handed to the host's filter.
			Assert.Equal(new[] { "ExecCommand LeftTab" }, Logged(delegate { SideButton(0x020B, 1); SideButton(0x020C, 1); }));
			Assert.Equal(new[] { "ExecCommand RightTab" }, Logged(delegate { SideButton(0x020B, 2); SideButton(0x020C, 2); }));
			// X11 button 5 is the wheel turned down; with the right button held, it runs the tab
			// command set for wheel-with-right-button.
			Assert.Equal(new[] { "ExecCommand LeftTab" }, Logged(delegate { Ui.Xdotool("mousedown 3"); Ui.Xdotool("click 5"); Ui.Xdotool("mouseup 3"); }));
			// Button 4, the wheel turned up, with no button or key held runs nothing.
			Assert.Empty(Logged(() => Ui.Xdotool("click 4")));
		});
	}

	[Fact]
	public void AltAndTheWheelOverThePageZoomWithoutAClickFirst()
	{
		StartWithSettings();
		// Holding Alt with the wheel up over the page zooms in without clicking the page first.
		Ui.Run(() => Assert.Equal(new[] { "Zoom in" }, Logged(delegate { Ui.Xdotool("keydown alt"); Ui.Xdotool("click 4"); Ui.Xdotool("keyup alt"); })));
	}

	[Fact]
	public void TheButtonActionsOpenTheirMenuWhenTheMenuFileCannotBeRead()
	{
		Start(Ui.Page("a.html", "<p>first</p>"));
		// An unclosed tag, written after Start so Config can resolve the plug-in's folder.
		File.WriteAllText(Config("menu.xml"), "<menu");
		Ui.Run(delegate
		{
			Setting(delegate(Form settings)
			{
				// The XButton1 button sits on the mouse action tab. Pressing it opens its command
				// menu despite the unreadable file, and Escape closes that menu before Cancel.
				Ui.Get<TabControl>(settings, "tabMouseGesture").SelectedTab = Ui.Get<TabPage>(settings, "tpMouseAction");
				Ui.Get<Button>(settings, "btnXButton1").PerformClick();
				Ui.Xdotool("key Escape");
				Ui.Get<Button>(settings, "btnCancel").PerformClick();
			});
			// Loading the broken menu file raises the warning box, which Ui records.
			Assert.Contains(Ui.Messages, m => m.StartsWith("警告: メニュー定義ファイルがブチ壊れてます"));
		});
	}
}
