using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using up2date;
using updateserver;
using Xunit;

public class Up2dateTests : IDisposable
{
	/// <summary>
	/// The test output folder, where fub.exe and up2date.exe sit.
	/// </summary>
	private static readonly string Folder = Application.StartupPath;
	private UpdateServer server;

	public Up2dateTests()
	{
		// The form checks the current folder for fub.exe, so the current folder is set to the
		// program folder.
		Environment.CurrentDirectory = Folder;
		Ui.Messages.Clear();
		Ui.Answer = DialogResult.OK;
		RemoveUpdates();
	}

	/// <summary>Removes what an update left in the program folder, which the other tests' host loads from.</summary>
	private static void RemoveUpdates()
	{
		// File.Delete does nothing for a missing file, so an already clean folder passes.
		foreach (string file in new[] { "readme.txt", "Plugins/Sample.txt", "Plugins/Extra.txt", "Plugins/fubPlugin.dll", "fub.exe.so" })
		{
			File.Delete(Path.Combine(Folder, file));
		}
		if (Directory.Exists(Path.Combine(Folder, "up2date"))) Directory.Delete(Path.Combine(Folder, "up2date"), true);
	}

	public void Dispose()
	{
		// Stopping frees port 18080 for the next test.
		if (server != null) server.Stop();
		RemoveUpdates();
	}

	/// <summary>Serves a folder holding the files given as path, content pairs.</summary>
	private void Serve(params string[] files)
	{
		// A fresh folder for each call, so files from earlier runs are never served.
		string root = Path.Combine(Path.GetTempPath(), "up2date-server-" + Guid.NewGuid().ToString("N"));
		// files holds path, content pairs, and folders are created for nested paths such as
		// Plugins/.
		for (int i = 0; i < files.Length; i += 2)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, files[i])));
			File.WriteAllText(Path.Combine(root, files[i]), files[i + 1]);
		}
		server = new UpdateServer(root, "http://127.0.0.1:18080/");
		server.Start();
	}

	private static T Get<T>(MainForm form, string name) { return Ui.Get<T>(form, name); }

	private static ListViewItem Item(MainForm form, string fileName)
	{
		// Column 1 holds the file name; column 0 holds the "*" mark the tests check.
		return Get<ListView>(form, "lvUpdate").Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text == fileName);
	}

	/// <summary>Picks a choice on the first page, presses Next and waits for the list of files.</summary>
	private static MainForm Check()
	{
		MainForm form = new MainForm();
		form.Show();
		Get<Button>(form, "btnNext").PerformClick();
		// Back becomes enabled once the check ends, whether the list loaded or the check failed.
		Ui.Pump(() => Get<Button>(form, "btnBack").Enabled);
		return form;
	}

	[Fact]
	public void StartsOnTheChoicePageOnlyBesideFubExe()
	{
		Ui.Run(delegate
		{
			MainForm form = new MainForm();
			form.Show();
			Assert.True(Get<Panel>(form, "pnl1").Visible);
			Assert.True(Get<Button>(form, "btnNext").Enabled);
			// Cancel on the first page hides the form.
			Get<Button>(form, "btnCancel").PerformClick();
			Assert.False(form.Visible);

			// Moved away so the constructor finds no fub.exe; the finally puts it back for the
			// other tests.
			File.Move(Path.Combine(Folder, "fub.exe"), Path.Combine(Folder, "fub.exe.away"));
			try
			{
				form = new MainForm();
				// The constructor shows the message box before Show is ever called.
				Assert.Contains("fubの自動アップデート: カレントフォルダにfub.exeが存在しません。", Ui.Messages[0]);
				Assert.False(Get<Button>(form, "btnNext").Enabled);
				form.Dispose();
			}
			finally
			{
				File.Move(Path.Combine(Folder, "fub.exe.away"), Path.Combine(Folder, "fub.exe"));
			}
		});
	}

	[Fact]
	public void AutomaticUpdateReplacesChangedFilesAddsCheckedOnesAndDeletesUncheckedPlugins()
	{
		File.WriteAllText(Path.Combine(Folder, "readme.txt"), "old");
		File.WriteAllText(Path.Combine(Folder, "Plugins/Sample.txt"), "old sample");
		Serve("readme.txt", "new", "Plugins/Sample.txt", "new sample", "Plugins/Extra.txt", "extra");
		Ui.Run(delegate
		{
			MainForm form = new MainForm();
			form.Show();
			// Unchecked here, and saved as JITCompile=false in up2date.ini.
			Get<CheckBox>(form, "chkCompile").Checked = false;
			Get<Button>(form, "btnNext").PerformClick();
			Ui.Pump(() => Get<Button>(form, "btnBack").Enabled);

			Assert.Equal(3, Get<ListView>(form, "lvUpdate").Items.Count);
			// readme.txt exists locally with other content, and it is marked and checked;
			// Extra.txt, a plug-in not yet present, is neither marked nor checked.
			Assert.True(Item(form, "readme.txt").Checked && Item(form, "readme.txt").Text == "*");
			Assert.True(Item(form, "Sample.txt").Checked);
			Assert.False(Item(form, "Extra.txt").Checked || Item(form, "Extra.txt").Text == "*");

			// A file outside Plugins can't be unchecked (deleted).
			Item(form, "readme.txt").Checked = false;
			Assert.Equal("警告: このファイルは削除できません。", Ui.Messages.Single());
			Assert.True(Item(form, "readme.txt").Checked);

			// Unchecking an installed plug-in deletes it; checking a new one installs it.
			Item(form, "Sample.txt").Checked = false;
			Item(form, "Extra.txt").Checked = true;
			Get<Button>(form, "btnNext").PerformClick();
			// The Next button's text changes when the update has finished.
			Ui.Pump(() => Get<Button>(form, "btnNext").Text == "完了");
			form.Close();
		});
		Assert.Equal("new", File.ReadAllText(Path.Combine(Folder, "readme.txt")));
		// The replaced file is kept under up2date/backup.
		Assert.Equal("old", File.ReadAllText(Path.Combine(Folder, "up2date/backup/readme.txt")));
		Assert.Equal("extra", File.ReadAllText(Path.Combine(Folder, "Plugins/Extra.txt")));
		Assert.False(File.Exists(Path.Combine(Folder, "Plugins/Sample.txt")));
		Assert.Contains("JITCompile=false", File.ReadAllText(Path.Combine(Folder, "up2date/up2date.ini")));
		// rss.xml keeps the feed, which names the downloads as .zip files.
		Assert.Contains("Extra.txt.zip", File.ReadAllText(Path.Combine(Folder, "up2date/rss.xml")));

		// The next start keeps the box unchecked, and the next check lists only what is newer.
		Ui.Run(delegate
		{
			MainForm form = new MainForm();
			form.Show();
			// The box state is read back from up2date.ini.
			Assert.False(Get<CheckBox>(form, "chkCompile").Checked);
			form.Close();
			form = Check();
			// Nothing served is newer than what is installed now, so no row is marked; with all
			// files shown, 2 rows carry the mark.
			Assert.Empty(Get<ListView>(form, "lvUpdate").Items.Cast<ListViewItem>().Where(i => i.Text == "*"));
			Get<CheckBox>(form, "chkShowAll").Checked = true;
			Assert.Equal(2, Get<ListView>(form, "lvUpdate").Items.Cast<ListViewItem>().Count(i => i.Text == "*"));
			form.Close();
		});
	}

	[Fact]
	public void UpdatingTheBrowserLibraryJitCompilesFirstWhenTheBoxIsChecked()
	{
		Directory.CreateDirectory(Path.Combine(Folder, "up2date"));
		// An ini with no JITCompile key, so the compile box stays checked.
		File.WriteAllText(Path.Combine(Folder, "up2date/up2date.ini"), "[up2date]\n");
		Serve("Plugins/fubPlugin.dll", "library");
		Ui.Run(delegate
		{
			MainForm form = Check();
			Item(form, "fubPlugin.dll").Checked = true;
			Get<Button>(form, "btnNext").PerformClick();
			// 60 seconds are allowed because compiling comes before the completion text.
			Ui.Pump(() => Get<Button>(form, "btnNext").Text == "完了", 60000);
			form.Close();
		});
		// fub.exe.so is the compiled output. After the update the ini is gone and rss.xml remains.
		Assert.True(File.Exists(Path.Combine(Folder, "fub.exe.so")));
		Assert.False(File.Exists(Path.Combine(Folder, "up2date/up2date.ini")));
		Assert.True(File.Exists(Path.Combine(Folder, "up2date/rss.xml")));
	}

	private static void RunChoice(string radio, string message)
	{
		Ui.Run(delegate
		{
			MainForm form = new MainForm();
			form.Show();
			// Picks an action on the first page by its radio button; afterwards, the caption shows
			// the choice page again.
			Get<RadioButton>(form, radio).Checked = true;
			Get<Button>(form, "btnNext").PerformClick();
			Ui.Pump(() => Ui.Messages.Any(m => m.Contains(message)), 60000);
			Assert.Equal("処理を選択してください", Get<Label>(form, "lblCaption").Text);
			form.Close();
		});
	}

	[Fact]
	public void JitCompileRunsNgenInstall()
	{
		RunChoice("rdoCompile", "JITコンパイルに成功しました。");
		Assert.True(File.Exists(Path.Combine(Folder, "fub.exe.so")));
	}

	[Fact]
	public void RemovingCompiledAssembliesRunsNgenUninstallAndReportsItsExitCode()
	{
		// An empty compiled file for the uninstall to remove. The second uninstall finds none, and
		// its message shows exit code 1.
		File.WriteAllText(Path.Combine(Folder, "fub.exe.so"), "");
		RunChoice("rdoUninstall", "コンパイル済みアセンブリの削除に成功しました。");
		Assert.False(File.Exists(Path.Combine(Folder, "fub.exe.so")));
		RunChoice("rdoUninstall", "復帰値 [1]");
	}

	[Fact]
	public void DashCStartsTheCheckAtOnce()
	{
		Serve("readme.txt", "new");
		// Runs up2date.exe in its own Mono process. With -c it starts the check without Next being
		// pressed, which shows as up2date/rss.tmp appearing.
		using (Process process = Process.Start(new ProcessStartInfo("mono", "up2date.exe -c") { UseShellExecute = false, WorkingDirectory = Folder }))
		{
			try
			{
				Ui.Run(() => Ui.Pump(() => File.Exists(Path.Combine(Folder, "up2date/rss.tmp")), 30000));
			}
			finally
			{
				// Killed in finally so a failed wait leaves no process running.
				process.Kill();
			}
		}
	}

	/// <summary>Answers the next request on the server's address with the start of a body, then breaks the connection off.</summary>
	private static void BreakOffTheNextDownload()
	{
		// Uses the same port as UpdateServer, so the server must be stopped first; the listener
		// accepts one connection and then stops.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 18080);
		listener.Start();
		new Thread(delegate()
		{
			using (Socket socket = listener.AcceptSocket())
			{
				socket.Receive(new byte[4096]);
				// The headers promise 100000 bytes, but only 5000 follow.
				socket.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n" + new string('x', 5000)));
				Thread.Sleep(500);
				// Lingering on with a timeout of 0 makes the close at the end of using reset the
				// connection instead of ending it normally.
				socket.LingerState = new LingerOption(true, 0);
			}
			listener.Stop();
		}) { IsBackground = true }.Start();
	}

	[Fact]
	public void ADownloadThatFailsOrBreaksOffIsReportedOnTheFormAndLeavesNoPartFile()
	{
		Serve("readme.txt", "new");
		File.WriteAllText(Path.Combine(Folder, "readme.txt"), "old");
		// Makes any form update from a download thread throw, so the failure must be reported on
		// the UI thread. It is reset in finally because the setting is process-wide.
		Control.CheckForIllegalCrossThreadCalls = true;
		try
		{
			Ui.Run(delegate
			{
				MainForm form = Check();
				// The list was already fetched; stopping the server makes the download of
				// readme.txt fail.
				server.Stop();
				Get<Button>(form, "btnNext").PerformClick();
				Ui.Pump(() => Ui.Messages.Any());
				Assert.StartsWith("ネットワーク接続エラー: ファイルの更新に失敗しました。", Ui.Messages.Single());
				Assert.Equal("ファイルの更新に失敗しました", Get<Label>(form, "lblCaption").Text);

				// Cancel goes back to the list, and the next download breaks off halfway.
				Get<Button>(form, "btnCancel").PerformClick();
				// Set up after Cancel and before Next, so only the next download meets it.
				BreakOffTheNextDownload();
				Get<Button>(form, "btnNext").PerformClick();
				// Waits for the second message; the form shows the failure, and Cancel stays
				// usable.
				Ui.Pump(() => 2 == Ui.Messages.Count);
				Assert.Equal("ファイルの更新に失敗しました", Get<Label>(form, "lblCaption").Text);
				Assert.True(Get<Button>(form, "btnCancel").Enabled);
				form.Close();
			});
		}
		finally
		{
			Control.CheckForIllegalCrossThreadCalls = false;
		}
		// No partial zip stays in up2date, and readme.txt keeps its old content.
		Assert.False(File.Exists(Path.Combine(Folder, "up2date/readme.txt.zip")));
		Assert.Equal("old", File.ReadAllText(Path.Combine(Folder, "readme.txt")));
	}

	[Fact]
	public void AnUnreachableServerIsReportedAndBackReturnsToTheChoices()
	{
		Ui.Run(delegate
		{
			// Serve is not called, so nothing listens on the port.
			MainForm form = Check();
			Assert.StartsWith("更新情報の取得に失敗しました", Get<Label>(form, "lblCaption").Text);
			Assert.False(Get<Button>(form, "btnNext").Enabled);
			Get<Button>(form, "btnBack").PerformClick();
			// Back returns to the first page with Next usable again.
			Assert.True(Get<Panel>(form, "pnl1").Visible && Get<Button>(form, "btnNext").Enabled);
			form.Close();
		});
	}

	[Fact]
	public void ABrokenFeedCopyAsksWhetherToGoOn()
	{
		Directory.CreateDirectory(Path.Combine(Folder, "up2date"));
		// An unclosed root element makes the local feed copy unreadable.
		File.WriteAllText(Path.Combine(Folder, "up2date/rss.xml"), "<rdf:RDF");
		Serve("readme.txt", "new");
		Ui.Run(delegate
		{
			// Answering No leaves the form on the first page; Yes below goes on and lists the one
			// served file.
			Ui.Answer = DialogResult.No;
			MainForm form = new MainForm();
			form.Show();
			Get<Button>(form, "btnNext").PerformClick();
			// Checked without pumping because the message box opens inside the click, and Ui's
			// timer closes it from its modal loop.
			Assert.StartsWith("rss.xmlの読み込みエラー", Ui.Messages.Single());
			Assert.True(Get<Panel>(form, "pnl1").Visible);

			Ui.Answer = DialogResult.Yes;
			Get<Button>(form, "btnNext").PerformClick();
			Ui.Pump(() => Get<Button>(form, "btnBack").Enabled);
			Assert.Equal(1, Get<ListView>(form, "lvUpdate").Items.Count);
			form.Close();
		});
	}
}
