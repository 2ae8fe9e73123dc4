/*
 * A wizard form that either updates the program in its own folder from a remote feed, or runs
 * ngen.exe to build or remove native images of fub.exe. The update path runs as a chain:
 * CheckUpdate reads the date of the last applied feed, LoadRSS fetches the feed on a pool thread,
 * and ThreadComplete lists the files that are new or changed. DownloadArchives then closes a
 * running fub, and DownloadNextArchive handles one selected archive at a time through
 * DownloadArchive, ArchiveResponseCallback, ReadCallback, ThreadProgress and Unzip, which calls
 * back into DownloadNextArchive. Pool-thread callbacks reach the controls only through Invoke, and
 * _webReq, destStream and buffer are shared by whichever request is in flight, so only one
 * transfer runs at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;

namespace up2date
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Both endpoints come from the app settings, with built-in defaults when a key is absent.
		/// ROOT_URI is cut from each item link to give that file's folder relative to the install
		/// folder.
		/// </summary>
		private static readonly string REQUEST_URI = System.Configuration.ConfigurationManager.AppSettings["RequestUri"] ?? "https://updates.example/x/fub_latest_version.php";
		private static readonly string ROOT_URI = System.Configuration.ConfigurationManager.AppSettings["RootUri"] ?? "https://updates.example/latest_version/";

		/// <summary>
		/// Laid out like the Win32 COPYDATASTRUCT; lpData is marshaled as a pointer to an ANSI
		/// string, so cbData must count its terminating null.
		/// </summary>
		public struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
			public String lpData;
		}

		private const int WM_COPYDATA = 0x004A;    //コピーデータ

		#region private field

		/// <summary>
		/// Folder of this executable, which is also the install root that every relative path from
		/// the feed is joined to.
		/// </summary>
		private string configPath;
		private string rssFilePath;
		/// <summary>
		/// Channel date of the feed from the last finished update; while it is null, String.Compare
		/// ranks it below any date, so every installed file is offered as updated.
		/// </summary>
		private string lastDate = null; //最後に取得した更新情報
		/// <summary>
		/// Request in flight; each callback clears it once its response arrives, and Cancel aborts
		/// it while it is set.
		/// </summary>
		private HttpWebRequest _webReq = null;
		private string ngenPath;
		/// <summary>
		/// Shared by the read chain of the single active download.
		/// </summary>
		private FileStream destStream;
		private byte[] buffer;
		/// <summary>
		/// Archive URIs picked for this run; each entry becomes null when its download starts, so
		/// DownloadNextArchive resumes at the first non-null one.
		/// </summary>
		private List<string> downloadFiles;
		private bool cancelDownload = false;
		/// <summary>
		/// Set when fub.exe.zip or fubPlugin.dll.zip is among the downloads; only then does the
		/// update end with an ngen run.
		/// </summary>
		private bool needCompile = false;
		/// <summary>
		/// Keeps lvUpdate_ItemChecked quiet while ThreadComplete fills the list and sets items
		/// checked.
		/// </summary>
		private bool checkChecked = false;
		/// <summary>
		/// True on NT version 6 or later; there the finished update does not relaunch fub.exe.
		/// </summary>
		private bool vista = false;
		/// <summary>
		/// Item nodes of the last fetched feed, kept so chkShowAll can rebuild the list without
		/// another request.
		/// </summary>
		private XmlNodeList _nodes = null;

		#endregion

		public MainForm()
		{
			InitializeComponent();

			this.configPath = Application.StartupPath;
			// Without fub.exe beside this program, Next stays disabled and ngenPath and vista are
			// left unset, leaving Cancel as the only way forward.
			if (!File.Exists(configPath + @"\fub.exe"))
			{
				this.btnNext.Enabled = false;
				MessageBox.Show(this, "カレントフォルダにfub.exeが存在しません。\r\nfub.exeと同じフォルダに置いて実行してください。", "fubの自動アップデート", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// Uses the ngen.exe found in the directory of the runtime this process runs on.
			ngenPath = Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "ngen.exe");

			OperatingSystem os = Environment.OSVersion;
			if (os.Platform == PlatformID.Win32NT && os.Version.Major > 5)
			{
				vista = true;
			}
		}

		#region Mainフォーム表示直後の処理
		/// <summary>
		/// フォーム表示直後の処理
		/// </summary>
		private void MainForm_Load(object sender, EventArgs e)
		{
			// Only the exact text "false" clears the box; a missing file or key reads as an empty
			// string and leaves it checked. DownloadNextArchive writes or deletes this setting.
			if ("false" == GetProfileString("up2date", "JITCompile", Path.Combine(Application.StartupPath, @"up2date\up2date.ini")))
			{
				this.chkCompile.Checked = false;
			}

			string[] args = Environment.GetCommandLineArgs();
			// "-c" in any case as the first argument presses Next at once, which with the default
			// selection starts the update check.
			if (1 < args.Length && "-c" == args[1].ToLower())
			{
				this.btnNext.PerformClick();
			}
		}
		#endregion

		#region 「次へ」ボタンクリック
		/// <summary>
		/// 「次へ」ボタンクリック
		/// </summary>
		private void btnNext_Click(object sender, EventArgs e)
		{
			// The text "完了" is set only when an update has finished, so Next then closes the form.
			if ("完了" == this.btnNext.Text)
			{
				if (!vista)
				{
					System.Diagnostics.Process.Start(Path.Combine(configPath, "fub.exe"));
				}
				this.Close();
				return;
			}

			// pnl1 is the choice page; once the list page is showing, Next starts the downloads.
			if (this.pnl1.Visible)
			{
				this.progress.Style = ProgressBarStyle.Marquee;

				if (rdoAutoUpdate.Checked)
				{
					CheckUpdate();
				}
				else if (rdoCompile.Checked)
				{
					this.btnNext.Enabled = this.btnCancel.Enabled = false;
					lblCaption.Text = "JITコンパイルを行っています…\r\n（処理には1分程度かかる場合があります）";
					this.progress.Visible = true;

					// EnableRaisingEvents is needed for Exited to fire, and SynchronizingObject
					// makes it fire on the form's thread so the handler can change controls.
					System.Diagnostics.Process proc = new System.Diagnostics.Process();
					proc.StartInfo.FileName = ngenPath;
					proc.StartInfo.Arguments = "install fub.exe";
					proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
					proc.EnableRaisingEvents = true;
					proc.SynchronizingObject = this;
					proc.Exited += new EventHandler(Compile_Exited);
					proc.Start();

				}
				else
				{
					this.btnNext.Enabled = this.btnCancel.Enabled = false;
					lblCaption.Text = "コンパイル済みアセンブリを削除しています…";
					this.progress.Visible = true;
					this.Refresh();

					System.Diagnostics.Process proc = new System.Diagnostics.Process();
					proc.StartInfo.FileName = ngenPath;
					proc.StartInfo.Arguments = "uninstall fub";
					proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
					proc.EnableRaisingEvents = true;
					proc.SynchronizingObject = this;
					proc.Exited += new EventHandler(Uninstall_Exited);
					proc.Start();

				}
			}
			else
			{
				DownloadArchives();
			}

			return;
		}
		#endregion

		#region JITコンパイル完了
		/// <summary>
		/// Reports the exit code of a standalone compile (0 means success), then returns the form
		/// to the choice page with both buttons usable.
		/// </summary>
		private void Compile_Exited(object sender, EventArgs e)
		{
			this.btnNext.Enabled = this.btnCancel.Enabled = true;
			this.progress.Visible = false;

			System.Diagnostics.Process proc = sender as System.Diagnostics.Process;
			if (0 == proc.ExitCode)
			{
				MessageBox.Show(this, "JITコンパイルに成功しました。", "JITコンパイル", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else
			{
				MessageBox.Show(this, "JITコンパイルに失敗しました。\r\n復帰値 [" + proc.ExitCode.ToString() + "]", "JITコンパイル", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			proc.Dispose();

			lblCaption.Text = "処理を選択してください";
		}

		/// <summary>
		/// Final step of an update that ran ngen. On success, rss.tmp replaces rss.xml, so the next
		/// check compares against this feed. On failure rss.tmp stays unapplied, the same items are
		/// offered again next time, and only Back and Cancel are usable.
		/// </summary>
		private void UpdateCompile_Exited(object sender, EventArgs e)
		{
			this.btnCancel.Enabled = true;
			this.progress.Visible = false;

			System.Diagnostics.Process proc = sender as System.Diagnostics.Process;
			if (0 == proc.ExitCode)
			{
				try
				{
					// Copy then delete, with errors swallowed; if the copy fails, the older
					// rss.xml stays in place.
					File.Copy(configPath + @"\up2date\rss.tmp", configPath + @"\up2date\rss.xml", true);
					File.Delete(configPath + @"\up2date\rss.tmp");
				}
				catch
				{ }
				this.btnNext.Text = "完了";
				this.btnNext.Enabled = true;
				this.btnBack.Enabled = false;
				this.progress.Visible = false;

				lblCaption.Text = "自動更新が完了しました\r\n「完了」を押すとfubを起動します";
			}
			else
			{
				this.btnBack.Enabled = true;
				this.progress.Visible = false;

				lblCaption.Text = "JITコンパイルに失敗しました";
			}
			proc.Dispose();
		}
		#endregion

		#region アンインストール完了
		/// <summary>
		/// A nonzero exit is still reported, and the message explains that it is expected when no
		/// native images exist.
		/// </summary>
		private void Uninstall_Exited(object sender, EventArgs e)
		{
			this.btnNext.Enabled = this.btnCancel.Enabled = true;
			this.progress.Visible = false;

			System.Diagnostics.Process proc = sender as System.Diagnostics.Process;
			if (0 == proc.ExitCode)
			{
				MessageBox.Show(this, "コンパイル済みアセンブリの削除に成功しました。", "コンパイル済みアセンブリの削除", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else
			{
				MessageBox.Show(this, "コンパイル済みアセンブリの削除に失敗しました。\r\nコンパイル済みアセンブリが存在しない場合はこれは問題ではありません。\r\n復帰値 [" + proc.ExitCode.ToString() + "]", "コンパイル済みアセンブリの削除", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			proc.Dispose();
			lblCaption.Text = "処理を選択してください";
		}
		#endregion

		#region 自動アップデートの確認
		/// <summary>
		/// 自動アップデートの確認
		/// </summary>
		private void CheckUpdate()
		{
			// Clears the list with checkChecked off and disables every button until the feed
			// arrives or the request fails.
			checkChecked = false;
			this.lvUpdate.Items.Clear();
			this.pnl2.Visible = true;
			this.pnl1.Visible = false;
			this.btnBack.Enabled = this.btnNext.Enabled = this.btnCancel.Enabled = false;
			this.lblCaption.Text = "最新のバージョンを確認しています…";
			this.progress.Visible = true;

			//up2dateフォルダがなければ作る
			if (!Directory.Exists(this.configPath + @"\up2date"))
			{
				Directory.CreateDirectory(this.configPath + @"\up2date");
			}

			//これまで使ったrss.xmlがあれば読み込む
			rssFilePath = this.configPath + @"\up2date\rss.xml";
			// Reads the channel dc:date of the stored feed. With the resolver null, loading
			// fetches no external DTD or entity. After a read error the user may go on, keeping
			// the old lastDate, or return to the choice page; No is the default.
			if (File.Exists(rssFilePath))
			{
				try
				{
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.Load(rssFilePath);

					XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
					ns.AddNamespace("rss", "http://purl.org/rss/1.0/");
					ns.AddNamespace("rdf", "http://www.w3.org/1999/02/22-rdf-syntax-ns#");
					ns.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
					XmlNode node = doc.SelectSingleNode("/rdf:RDF/rss:channel/dc:date", ns);
					if (null != node)
					{
						lastDate = node.InnerText;
					}
				}
				catch (Exception ex)
				{
					if (System.Windows.Forms.DialogResult.Yes != MessageBox.Show(this, "最後に取得した更新情報ファイルの読み込みに失敗しました。\r\n無視して続行しますか？\r\n\r\n" + ex.Message, "rss.xmlの読み込みエラー", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2))
					{
						this.pnl1.Visible = true;
						this.pnl2.Visible = false;
						this.btnBack.Enabled = this.btnNext.Enabled = this.btnCancel.Enabled = true;
						return;
					}
				}
			}


			// Returns once the request is issued; the list is filled later by ThreadComplete.
			LoadRSS();

			return;
		}
		#endregion

		#region プロキシ設定を取得
		/// <summary>
		/// プロキシ設定を取得
		/// </summary>
		private string GetProxy()
		{
			// Reads the current user's system proxy settings and returns null when the proxy is
			// off or the key is missing. A multi-protocol ProxyServer value gives only its https
			// entry: "http=a:80;https=b:8080" yields "b:8080", and null when there is no https
			// entry.
			string proxy = null;

			using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
			{
				if (null != regKey)
				{
					// ProxyEnable is a DWORD; when it is absent, 0 is used as the default.
					int proxyEnable = (int)regKey.GetValue("ProxyEnable", 0);
					if (0 != proxyEnable)
					{
						proxy = (string)regKey.GetValue("ProxyServer");
					}
					regKey.Close();

					//プロキシが複数設定されている場合はhttps用の設定を取る
					if (null != proxy)
					{
						string[] proxies = proxy.Split(';');
						if (1 < proxies.Length)
						{
							proxy = null;
							for (int i = 0; i < proxies.Length; i++)
							{
								string[] pair = proxies[i].Split('=');
								if (2 == pair.Length && "https" == pair[0])
								{
									proxy = pair[1];
									break;
								}
							}
						}
					}
				}
			}

			return proxy;
		}
		#endregion

		#region 更新情報のRSSを取得
		/// <summary>
		/// 更新情報のRSSを取得
		/// </summary>
		private bool LoadRSS()
		{
			// Returns true as soon as the asynchronous GET is issued. If creating or starting it
			// throws, it aborts the request, leaves Back and Cancel enabled on the list page and
			// returns false.
			try	//通信前のエラー
			{
				_webReq = WebRequest.Create(REQUEST_URI) as HttpWebRequest;

				string proxy = GetProxy();
				if (null != proxy)
				{
					_webReq.Proxy = new WebProxy(proxy);
				}

				// Cancel becomes usable only now, so it can abort the request that is about to
				// start.
				this.btnCancel.Enabled = true;
				// ResponseCallback runs on a pool thread and gets the request back through
				// AsyncState.
				_webReq.BeginGetResponse(new AsyncCallback(ResponseCallback), _webReq);

				return true;
			}
			catch (Exception ex)
			{
				if (null != _webReq)
				{
					try
					{
						_webReq.Abort();
					}
					catch { }
					_webReq = null;
				}

				this.btnBack.Enabled = this.btnCancel.Enabled = true;
				this.lblCaption.Text = "更新情報の確認に失敗しました";
				this.progress.Visible = false;
				MessageBox.Show(this, "更新情報の確認に失敗しました。\r\n" + ex.Message, "ネットワーク接続エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			return false;
			
		}

		/// <summary>
		/// HTTP レスポンスを取得し終えた時に実行されるコールバック メソッド
		/// </summary>
		/// <param name="ar"></param>
		private void ResponseCallback(IAsyncResult ar)
		{
			// Runs on a pool thread. Any failure, including the WebException raised when Cancel
			// aborts the request, is passed to ThreadComplete as a message with null nodes.
			HttpWebRequest request = ar.AsyncState as HttpWebRequest;
			HttpWebResponse response = null;
			try
			{
				response = request.EndGetResponse(ar) as HttpWebResponse;

				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(response.GetResponseStream());
				response.Close();
				_webReq = null;

				// The new feed is kept as rss.tmp and becomes rss.xml only when the whole update
				// completes.
				doc.Save(configPath + @"\up2date\rss.tmp");

				XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
				ns.AddNamespace("rss", "http://purl.org/rss/1.0/");
				ns.AddNamespace("rdf", "http://www.w3.org/1999/02/22-rdf-syntax-ns#");
				ns.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
				_nodes = doc.SelectNodes("/rdf:RDF/rss:item", ns);
				// Invoke blocks this thread until ThreadComplete has run on the form's thread.
				this.Invoke(new ThreadCompleteDelegate(ThreadComplete), new Object[] { null, _nodes });
			}
			catch (Exception ex)
			{
				this.Invoke(new ThreadCompleteDelegate(ThreadComplete), new Object[] { "更新情報の取得に失敗しました\r\n" + ex.Message, null });
			}
			finally
			{
				if (null != response)
				{
					response.Close();
					response = null;
				}
				_webReq = null;
			}

		}

		/// <summary>
		/// ダウンロード終了時の処理
		/// </summary>
		private void ThreadComplete(string message, XmlNodeList nodes)
		{
			// For each item it reads title, link, description and dc:date. It maps the link to a
			// local file by removing ROOT_URI and the title, then appending the title without its
			// last extension. Installed files appear checked and starred only if they are newer
			// than lastDate or Show All is on. Files that are not installed appear unchecked, and
			// up-to-date files are left out.
			_webReq = null;
			this.progress.Visible = false;
			if (null == nodes)
			{
				this.lblCaption.Text = message;
				this.btnNext.Enabled = false;
				this.btnBack.Enabled = true;
				return;
			}

			bool changed = false;
			bool newOnly = false;
			for (int i = 0; i < nodes.Count; i++)
			{
				string title = null;
				string url = null;
				string description = null;
				string date = null;

				XmlNodeList items = nodes[i].ChildNodes;
				for (int j = 0; j < items.Count; j++)
				{
					switch (items[j].Name)
					{
						case "title":
							title = items[j].InnerText;
							break;
						case "link":
							url = items[j].InnerText;
							break;
						case "description":
							description = items[j].InnerText;
							break;
						case "dc:date":
							date = items[j].InnerText;
							break;
					}

					// Stops scanning child elements once all four values are found.
					if (null != title && null != url && null != description && null != date)
					{
						break;
					}
				}

				string filename = Path.GetFileNameWithoutExtension(title);
				string path = configPath + @"\";
				// For a link of ROOT_URI + "Plugins/foo.dll.zip" with title "foo.dll.zip", this
				// gives configPath + "\Plugins/" + "foo.dll".
				path += url.Replace(ROOT_URI, "").Replace(title, "");
				path += filename;
				ListViewItem item;
				if (File.Exists(path))
				{
					// The dates are compared as text, which orders them by time while both use the
					// same fixed-width format.
					if (chkShowAll.Checked || 0 > String.Compare(lastDate, date))	//まだ取得していない情報
					{
						// "yyyy-MM-ddThh:mm:00+09:00" is shown as "yyyy/MM/dd hh:mm"; a date with
						// other seconds or another offset keeps its tail.
						string[] lvsArray = new string[] { "*", filename, date.Replace('T', ' ').Replace('-', '/').Replace(":00+09:00", ""), description };
						item = new ListViewItem(lvsArray);
						item.Tag = url;
						item.Checked = true;
						lvUpdate.Items.Add(item);
						changed = true;
					}
				}
				else
				{
					newOnly = true;
					string[] lvsArray = new string[] { "", filename, date.Replace('T', ' ').Replace('-', '/').Replace(":00+09:00", ""), description };
					item = new ListViewItem(lvsArray);
					item.Tag = url;
					lvUpdate.Items.Add(item);
				}
			}

			// When only not-yet-installed files are listed, Next stays disabled until the user
			// checks one, through lvUpdate_ItemChecked.
			if (changed)
			{
				this.lblCaption.Text = "更新されたファイルが存在します\r\n更新するには「次へ」を押してください（選択を外すと削除されます）";
				this.btnNext.Enabled = true;
			}
			else
			{
				if (newOnly)
				{
					this.lblCaption.Text = "更新されたファイルはありませんでした\r\n新たに導入したいファイルがある場合は選択して、「次へ」を押してください";
				}
				else
				{
					this.lblCaption.Text = "更新されたファイルはありませんでした\r\n全てのファイルは最新です";
				}
			}
			this.btnBack.Enabled = true;

			// Set only at the end, so the item.Checked assignments above raise no warnings.
			checkChecked = true;
		}
		#endregion

		#region 「戻る」ボタンクリック
		/// <summary>
		/// 「戻る」ボタンクリック
		/// </summary>
		private void btnBack_Click(object sender, EventArgs e)
		{
			// Back works only from the list page and returns the form to the choice page.
			if (this.pnl2.Visible)
			{
				lblCaption.Text = "処理を選択してください";
				this.pnl1.Visible = this.btnNext.Enabled = true;
				this.pnl2.Visible = this.btnBack.Enabled = false;
			}
		}
		#endregion

		#region 「キャンセル」ボタンクリック
		/// <summary>
		/// 「キャンセル」ボタンクリック
		/// </summary>
		private void btnCancel_Click(object sender, EventArgs e)
		{
			// Set first so a running download chain stops at its next step; DownloadArchives
			// resets it for the next run.
			cancelDownload = true;

			if (this.pnl1.Visible)
			{
				if (null != _webReq)
				{
					_webReq.Abort();
					_webReq = null;
				}
				else
				{
					this.Close();
				}
			}
			else
			{
				if (null != _webReq)
				{
					_webReq.Abort();
					_webReq = null;
				}

				// A disabled list that is not finished means a download was in progress, so Cancel
				// returns the list to a selectable state instead of closing the form.
				if (!this.pnl2.Enabled && "完了" != this.btnNext.Text)
				{
					this.pnl2.Enabled = true;
					this.btnBack.Enabled = this.btnNext.Enabled = true;
					this.progress.Visible = false;
					lblCaption.Text = "更新されたファイルが存在します\r\nダウンロードするファイルを選択して、「次へ」を押してください";
				}
				else
				{
					this.Close();
				}
			}

			return;
		}
		#endregion

		#region 更新ファイルの一覧でのチェックボックスON/OFF
		/// <summary>
		/// 更新ファイルの一覧でのチェックボックスON/OFF
		/// </summary>
		private void lvUpdate_ItemChecked(object sender, ItemCheckedEventArgs e)
		{
			// Ignores check events raised while the list is being built.
			if (!checkChecked)
			{
				return;
			}

			//Plugins以外のファイルは消せないようにする
			if (!e.Item.Checked && 0 > e.Item.Tag.ToString().IndexOf("/Plugins/"))
			{
				MessageBox.Show(this, "このファイルは削除できません。", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				e.Item.Checked = true;
				return;
			}

			// Next is usable only while at least one item is checked.
			this.btnNext.Enabled = 0 < lvUpdate.CheckedItems.Count;
		}
		#endregion

		#region ファイルのダウンロード
		/// <summary>
		/// ファイルのダウンロード
		/// </summary>
		private void DownloadArchives()
		{
			//多重起動防止
			bool mutexResult;
			// The mutex name is the lowercased install path without backslashes plus "fubmutex",
			// so "C:\Apps\fub" gives "c:appsfubfubmutex". createdNew is true only when no other
			// process holds that mutex, and then it is released at once.
			Mutex mutex = new Mutex(true, configPath.ToLower().Replace(@"\", "") + "fubmutex", out mutexResult);
			if (mutexResult)
			{
				mutex.ReleaseMutex();
				mutex.Close();
				mutex = null;
			}
			else
			{
				// A running fub is asked to exit only if its window handle can be read from this
				// file.
				string hwndFile = configPath + @"\~fub_TemporaryFiles\fub.hwnd";
				if (!File.Exists(hwndFile))
				{
					MessageBox.Show(this, "fub本体が起動中は自動更新ができません。\r\nfubを終了してから再度実行してください。", "実行できません", MessageBoxButtons.OK, MessageBoxIcon.Error);
					mutex.Close();
					mutex = null;
					return;
				}
				if (DialogResult.Yes != MessageBox.Show(this, "fub本体が起動中は自動更新ができません。\r\nfubを終了してもよろしいですか？", "fubの終了", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2))
				{
					mutex.Close();
					mutex = null;
					return;
				}

				try
				{
					lblCaption.Text = "fubを終了しています…";
					this.Refresh();
					using (StreamReader text = new StreamReader(hwndFile))
					{
						string hwndStr = text.ReadLine();
						text.Close();

						//WM_COPYDATAでexitメッセージ送信
						IntPtr hWnd = (IntPtr)Convert.ToInt32(hwndStr);
						COPYDATASTRUCT cds = new COPYDATASTRUCT();
						cds.lpData = "exit";
						// "exit" is 4 characters, so cbData is 5 with the null.
						cds.cbData = cds.lpData.Length + 1;
						IntPtr ptrCopyData = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(cds));
						// StructureToPtr allocates a separate ANSI copy of lpData;
						// DestroyStructure frees it and FreeHGlobal frees the block. Both come
						// after SendMessage, which returns only once the target has handled the
						// message.
						System.Runtime.InteropServices.Marshal.StructureToPtr(cds, ptrCopyData, false);
						SendMessage(hWnd, WM_COPYDATA, hWnd, ptrCopyData);
						System.Runtime.InteropServices.Marshal.DestroyStructure(ptrCopyData, typeof(COPYDATASTRUCT));
						System.Runtime.InteropServices.Marshal.FreeHGlobal(ptrCopyData);
					}

					//終了を待つ
					if (!mutex.WaitOne(5000, false))
					{
						MessageBox.Show(this, "fub本体の終了に失敗しました。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
						mutex.Close();
						mutex = null;
						return;
					}
					mutex.Close();
					mutex = null;
					this.Refresh();
				}
				catch
				{
					MessageBox.Show(this, "fub本体の終了に失敗しました。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
					mutex.Close();
					mutex = null;
					return;
				}
			}

			cancelDownload = needCompile = false;

			this.pnl2.Enabled = false;
			this.btnBack.Enabled = btnNext.Enabled = false;
			this.lblCaption.Text = "ファイルのダウンロードを開始しています…";
			this.progress.Style = ProgressBarStyle.Blocks;

			this.downloadFiles = new List<string>();
			// Checked items are queued. For unchecked ones, the local file is deleted using the
			// same path mapping as ThreadComplete.
			for (int i = 0; i < lvUpdate.Items.Count; i++)
			{
				string uri = lvUpdate.Items[i].Tag as String;
				if (lvUpdate.Items[i].Checked)
				{
					this.downloadFiles.Add(uri);
				}
				else //チェックをはずした場合は削除
				{
					string fileName = Path.GetFileName(uri);
					string file = configPath + @"\" + uri.Replace(ROOT_URI, "").Replace(fileName, "") + Path.GetFileNameWithoutExtension(fileName);
					if (File.Exists(file))
					{
						try
						{
							File.Delete(file);
						}
						catch { }
					}
				}
			}

			progress.Value = 0;
			// Each file takes three steps: backup before download, download done, and extraction;
			// two files give a maximum of 6.
			progress.Maximum = downloadFiles.Count * 3;	//DL,解凍,ファイル置き換え
			progress.Step = 1;
			this.progress.Visible = true;

			DownloadNextArchive();
		}

		private void DownloadNextArchive()
		{
			// Called again after each successful extraction. It starts the first archive not yet
			// handled and returns; once none remain, it saves the setting and finishes the update.
			if (cancelDownload)
			{
				return;
			}

			for (int i = 0; i < downloadFiles.Count; i++)
			{
				if (cancelDownload)
				{
					return;
				}
				string uri = downloadFiles[i];
				if (null != uri)
				{
					string fileName = Path.GetFileName(uri);
					string filePath = uri.Replace(ROOT_URI, "").Replace(fileName, "");

					if ("fub.exe.zip" == fileName || "fubPlugin.dll.zip" == fileName)
					{
						needCompile = true;
					}

					//現在動作しているファイルのバックアップ
					string nativeFile = configPath + @"\" + filePath + Path.GetFileNameWithoutExtension(fileName);
					// The backup goes under its file name alone into up2date\backup, overwriting
					// an older copy; a failed backup does not stop the download.
					if (File.Exists(nativeFile))
					{
						lblCaption.Text = "ファイルをバックアップ中…\r\n" + Path.GetFileNameWithoutExtension(fileName);
						try
						{
							if (!Directory.Exists(configPath + @"\up2date\backup"))
							{
								Directory.CreateDirectory(configPath + @"\up2date\backup");
							}
							File.Copy(nativeFile, configPath + @"\up2date\backup\" + Path.GetFileNameWithoutExtension(fileName), true);
						}
						catch { }
					}
					progress.PerformStep();

					//更新ファイルをダウンロード
					lblCaption.Text = "ファイルをダウンロード中…\r\n" + uri.Replace(ROOT_URI, "");
					downloadFiles[i] = null;
					DownloadArchive(uri);
					return;
				}
			}

			//アップデート設定を保存
			string settingFile = Path.Combine(Application.StartupPath, @"up2date\up2date.ini");
			// A checked box removes the ini file so the default (checked) applies next time, and
			// an unchecked box stores "false" for MainForm_Load.
			if (chkCompile.Checked)
			{
				if (File.Exists(settingFile))
				{
					try
					{
						File.Delete(settingFile);
					}
					catch { }
				}
			}
			else
			{
				WriteProfileString("up2date", "JITCompile", "false", settingFile);
			}

			//終了処理
			if (chkCompile.Checked && needCompile)
			{
				lblCaption.Text = "JITコンパイルを行っています…\r\n（処理には1分程度かかる場合があります）";
				this.btnCancel.Enabled = false;
				this.progress.Style = ProgressBarStyle.Marquee;

				System.Diagnostics.Process proc = new System.Diagnostics.Process();
				proc.StartInfo.FileName = ngenPath;
				proc.StartInfo.Arguments = "install fub.exe";
				proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
				proc.EnableRaisingEvents = true;
				proc.SynchronizingObject = this;
				proc.Exited += new EventHandler(UpdateCompile_Exited);
				proc.Start();
			}
			else
			{
				try
				{
					File.Copy(configPath + @"\up2date\rss.tmp", configPath + @"\up2date\rss.xml", true);
					File.Delete(configPath + @"\up2date\rss.tmp");
				}
				catch
				{ }
				this.btnNext.Text = "完了";
				this.btnNext.Enabled = true;
				this.btnBack.Enabled = false;
				this.progress.Visible = false;
				if (vista)
				{
					lblCaption.Text = "自動更新が完了しました";
				}
				else
				{
					lblCaption.Text = "自動更新が完了しました\r\n「完了」を押すとfubを起動します";
				}
			}
			return;
		}
		#endregion

		#region ファイルのダウンロード
		/// <summary>
		/// ファイルのダウンロード
		/// </summary>
		private bool DownloadArchive(string uri)
		{
			// Starts the GET for one archive. If this throws, the chain stops here with Back and
			// Cancel enabled, and the method returns false.
			try
			{
				_webReq = WebRequest.Create(uri) as HttpWebRequest;

				string proxy = GetProxy();
				if (null != proxy)
				{
					_webReq.Proxy = new WebProxy(proxy);
				}

				// The response is handled in ArchiveResponseCallback; waiting for it here would block
				// the UI thread that the runtime may post its completion to.
				_webReq.BeginGetResponse(new AsyncCallback(ArchiveResponseCallback), _webReq);

				return true;
			}
			catch (Exception ex)
			{
				if (null != _webReq)
				{
					try
					{
						_webReq.Abort();
					}
					catch { }
					_webReq = null;
				}

				this.btnBack.Enabled = this.btnCancel.Enabled = true;
				this.lblCaption.Text = "ファイルのダウンロードに失敗しました";
				this.progress.Visible = false;
				MessageBox.Show(this, "ファイルのダウンロードに失敗しました。\r\n" + ex.Message, "ネットワーク接続エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			return false;
		}

		/// <summary>
		/// HTTP レスポンスを取得し終えた時に実行されるコールバック メソッド
		/// </summary>
		/// <param name="ar"></param>
		private void ArchiveResponseCallback(IAsyncResult ar)
		{
			HttpWebRequest request = ar.AsyncState as HttpWebRequest;
			HttpWebResponse response = null;
			try
			{
				response = request.EndGetResponse(ar) as HttpWebResponse;

				// Cleared before the body is read, so Cancel no longer aborts this transfer and
				// the cancel flag is checked after it ends.
				_webReq = null;

				Stream responseStream = response.GetResponseStream();

				string uri = request.RequestUri.AbsoluteUri;
				string fileName = Path.GetFileName(uri);
				string destFile = configPath + @"\up2date\" + uri.Replace(ROOT_URI, "").Replace(fileName, "");
				if (!Directory.Exists(destFile))
				{
					Directory.CreateDirectory(destFile);
				}
				destFile += fileName;

				this.destStream = new FileStream(destFile, FileMode.Create, FileAccess.Write);
				this.buffer = new byte[1024];

				// Reads in 1024-byte chunks. The state array carries the response stream and
				// target path through every ReadCallback.
				responseStream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(ReadCallback), new Object[] { responseStream, destFile });
			}
			catch (Exception ex)
			{
				if (null != response)
				{
					response.Close();
				}
				// This runs on a pool thread, so the failure is shown on the form's thread.
				this.Invoke(new ThreadProgressDelegate(ThreadProgress), new Object[] { ex.Message, false, false, null });
			}
		}

		/// <summary>
		/// ファイルの読み込みコールバック
		/// </summary>
		/// <param name="ar"></param>
		private void ReadCallback(IAsyncResult ar)
		{
			// Each completed read writes its chunk and only then issues the next read, so the
			// single buffer can be reused. A read of 0 bytes marks the end: both streams are
			// closed, and ThreadProgress is asked to advance and extract.
			Object[] state = ar.AsyncState as Object[];
			Stream stream = state[0] as Stream;
			string destFile = state[1] as String;

			try
			{
				int bytesRead = stream.EndRead(ar);
				if (bytesRead > 0)
				{
					destStream.Write(buffer, 0, bytesRead);
					stream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(ReadCallback), state);
				}
				else
				{
					stream.Close();
					destStream.Close();

					this.Invoke(new ThreadProgressDelegate(ThreadProgress), new Object[] { null, true, true, destFile });
				}
			}
			catch (Exception ex)
			{
				// The download failed, for example the connection broke off: the partial file goes, and
				// the failure is shown on the form's thread.
				stream.Close();
				destStream.Close();
				File.Delete(destFile);
				this.Invoke(new ThreadProgressDelegate(ThreadProgress), new Object[] { ex.Message, false, false, destFile });
			}
		}

		/// <summary>
		/// ダウンロードスレッドの終了時の処理
		/// </summary>
		/// <param name="message"></param>
		/// <param name="progressUp"></param>
		/// <param name="next"></param>
		private void ThreadProgress(string message, bool progressUp, bool next, string zipPath)
		{
			// Runs on the form's thread. A message shows the failure and stops the chain;
			// progressUp advances the bar; next extracts the archive and continues unless Cancel
			// was pressed.
			if (null != message)
			{
				this.btnBack.Enabled = this.btnCancel.Enabled = true;
				this.lblCaption.Text = "ファイルの更新に失敗しました";
				this.progress.Visible = false;
				MessageBox.Show(this, "ファイルの更新に失敗しました。\r\n" + message, "ネットワーク接続エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			if (progressUp)
			{
				progress.PerformStep();
			}
			if (next && !cancelDownload)
			{
				// A failed extraction leaves its message in the caption, and the chain stops
				// there.
				if (Unzip(zipPath))
				{
					DownloadNextArchive();
				}
			}
		}

		/// <summary>
		/// アーカイブファイルの展開
		/// </summary>
		/// <param name="zipPath"></param>
		private bool Unzip(string zipPath)
		{
			try
			{
				lblCaption.Text = "ZIPファイルの展開中…\r\n" + Path.GetFileName(zipPath);
				string itemPath = Path.GetDirectoryName(zipPath).Replace(Path.DirectorySeparatorChar + "up2date", "");
				if (!Directory.Exists(itemPath))
				{
					Directory.CreateDirectory(itemPath);
				}
				FastZip zip = new FastZip();
				// Overwrites existing files without asking; the null filters extract every entry,
				// and true restores the entries' timestamps.
				zip.ExtractZip(zipPath, itemPath, FastZip.Overwrite.Always, null, null, null, true);
				File.Delete(zipPath);
				progress.PerformStep();
				return true;
			}
			catch (Exception ex)
			{
				lblCaption.Text = "ZIPファイルの展開に失敗しました\r\n" + ex.Message;
				progress.Visible = false;
				return false;
			}
		}
		#endregion

		private void chkShowAll_CheckedChanged(object sender, EventArgs e)
		{
			// Rebuilds the list from the cached feed with checkChecked off; it does nothing before
			// any feed has been fetched.
			if (null != _nodes)
			{
				checkChecked = false;
				this.lvUpdate.Items.Clear();
				this.Invoke(new ThreadCompleteDelegate(ThreadComplete), new Object[] { null, _nodes });
				checkChecked = true;
			}
		}

		#region INIファイル処理
		[System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
		[System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		private static extern int WritePrivateProfileString(string section, string key, string strValue, string filePath);

		private String GetProfileString(string section, string key, string filepath)
		{
			// Reads into a 256-character buffer with "" as the default, so a missing file, section
			// or key yields an empty string and longer values are cut off.
			StringBuilder sb = new StringBuilder(256);
			GetPrivateProfileString(section, key, "", sb, sb.Capacity, filepath);
			return sb.ToString();
		}

		private void WriteProfileString(string section, string key, string keyvalue, string filepath)
		{
			WritePrivateProfileString(section, key, keyvalue, filepath);
		}

		//他プロセスにWM_COPYDATA送信
		[System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		private static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);


		#endregion

		#region Delegate
		/// <summary>
		/// Signatures that let the pool-thread callbacks run ThreadComplete and ThreadProgress on
		/// the form's thread through Invoke.
		/// </summary>
		private delegate void ThreadCompleteDelegate(string message, XmlNodeList nodes);
		private delegate void ThreadProgressDelegate(string message, bool progressUp, bool next, string zipPath);
		#endregion
	}
}
