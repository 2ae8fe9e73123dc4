using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class MouseGestureTests : PluginTest
{
	public MouseGestureTests() : base("MouseGesture") { }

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
		Start();
		Ui.Run(delegate { Host.Close(); });
		File.WriteAllText(Config("MouseGesture.xml"), Settings);
		Restart(Ui.Page("a.html", "<p>first</p>"), Ui.Page("b.html", "<p>second</p>"));
		Ui.Run(delegate
		{
			Point center = Host.ActiveTab.View.PointToScreen(new Point(200, 150));
			Ui.Xdotool("mousemove " + center.X + " " + center.Y);
		});
	}

	private string Status { get { return Host.Controls.OfType<StatusStrip>().Single().Items[0].Text; } }

	[Fact]
	public void ARightButtonDragRunsTheMatchedGestureAndShowsItsName()
	{
		StartWithSettings();
		Ui.Run(delegate
		{
			string[] log = Logged(delegate
			{
				Ui.Xdotool("mousedown 3");
				Ui.Xdotool("mousemove_relative 0 40");
				Assert.Equal("[ページ末尾]", Status);
				Ui.Xdotool("mousemove_relative 40 0");
				Assert.Equal("[右のタブ]", Status);
				Ui.Xdotool("mouseup 3");
			});
			Assert.Equal(new[] { "ExecCommand RightTab" }, log);
			Assert.Equal(0, Host.TabView.SelectedIndex);
			Assert.Equal("", Status);

			log = Logged(delegate { Ui.Xdotool("mousedown 3"); Ui.Xdotool("mousemove_relative 0 40"); Ui.Xdotool("mouseup 3"); });
			Assert.Single(log, l => l.StartsWith("PageScroll bottom at "));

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
			Ui.Xdotool("mousemove_relative 0 25");
			Assert.Equal("", Status);
			Ui.Xdotool("mousemove_relative 0 10");
			Ui.Xdotool("mousemove_relative 0 40");
			Ui.Xdotool("mousemove_relative 40 0");
			Assert.Equal("[右のタブ]", Status);
			Assert.Equal(new[] { "ExecCommand RightTab" }, Logged(() => Ui.Xdotool("mouseup 3")));
		});
	}

	private void SideButton(int msg, int button)
	{
		Message m = Message.Create(Host.ActiveTab.View.Handle, msg, new IntPtr(button << 16), IntPtr.Zero);
		Assert.True(Host.PreFilterMessage(ref m));
	}

	[Fact]
	public void MouseActionsRunTheirCommandsAndSuppressTheContextMenu()
	{
		StartWithSettings();
		Ui.Run(delegate
		{
			Assert.Equal(new[] { "ExecCommand GoBack" }, Logged(delegate { Ui.Xdotool("mousedown 3"); Ui.Xdotool("click 1"); Ui.Xdotool("mouseup 3"); }));
			Assert.Equal(new[] { "ExecCommand GoForward" }, Logged(delegate { Ui.Xdotool("mousedown 1"); Ui.Xdotool("click 3"); Ui.Xdotool("mouseup 1"); }));
			// Mono's X11 driver sends no messages for side buttons, so they are handed to the host's filter.
			Assert.Equal(new[] { "ExecCommand LeftTab" }, Logged(delegate { SideButton(0x020B, 1); SideButton(0x020C, 1); }));
			Assert.Equal(new[] { "ExecCommand RightTab" }, Logged(delegate { SideButton(0x020B, 2); SideButton(0x020C, 2); }));
			Assert.Equal(new[] { "ExecCommand RightTab" }, Logged(delegate { Ui.Xdotool("mousedown 3"); Ui.Xdotool("click 5"); Ui.Xdotool("mouseup 3"); }));
			Assert.Equal(new[] { "Zoom out" }, Logged(delegate { Ui.Xdotool("keydown alt"); Ui.Xdotool("click 4"); Ui.Xdotool("keyup alt"); }));
			Assert.Empty(Logged(() => Ui.Xdotool("click 4")));
		});
	}
}
