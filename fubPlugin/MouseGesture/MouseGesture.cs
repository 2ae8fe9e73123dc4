/*
 * Watches mouse messages before the host handles them and turns right-button drags, two-button
 * chords, wheel combinations and the two extra buttons into host commands. OnLoad fills a
 * MouseGestureOption from MouseGesture.xml in the config folder, and ShowSetting lets the user
 * edit it and writes the file back in the same layout. PreProcessMouseMessage keeps its state in
 * fields across calls: right-button down starts a gesture, each move may append a direction digit,
 * and right-button up looks the finished string up in the configured gestures. Actions go through
 * ExecCommand, PageScrollCursorPoint, ZoomCursorPoint and SetStatusText.
 */
using System;
using System.IO;
using System.Xml;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

///////////////////////////////////////////////////////////
///
///	プラグインインターフェース
///
///////////////////////////////////////////////////////////

namespace fubPlugin
{
	public class MouseGesture : fubPlugin.PluginBase , IMouseHookModule
	{
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Settings read by every handler; OnLoad replaces it with a fresh object and ShowSetting
		/// replaces it with the dialog's object on OK.
		/// </summary>
		private	 MouseGestureOption	option;

		/// <summary>
		/// Direction digits collected since the right button went down; LastGestureCommand holds
		/// the last digit added, so a run of moves in one direction adds only one digit, e.g.
		/// right, right, down gives "62".
		/// </summary>
		private string	GestureCommand = "";
		private string	LastGestureCommand = "";
		/// <summary>
		/// Set when a chord or wheel action has used a button, so that button's next release is
		/// swallowed and does not act as a normal click.
		/// </summary>
		private bool	bHookedRightClick;
		private bool	bHookedLeftClick;
		/// <summary>
		/// RightButtonDownPoint is where the gesture started and is the point passed to gesture
		/// actions; GesturePoint is the reference that moves forward each time a direction
		/// registers.
		/// </summary>
		private Point	RightButtonDownPoint;
		private Point	GesturePoint;
		/// <summary>
		/// True from a right press (with gestures on) until right-button up or any left, wheel or
		/// extra-button message.
		/// </summary>
		private bool	isGesture = false;
		/// <summary>
		/// Remember that an extra button's press was swallowed, so its release runs the assigned
		/// action.
		/// </summary>
		private bool	XButton1 = false;
		private bool	XButton2 = false;

		// Windows API
		public const int	VK_MENU	= 0x12;
		/// <summary>
		/// The high bit of the returned short is set while the key is down, which is why callers
		/// test for a negative value.
		/// </summary>
		[DllImport("User32.dll", EntryPoint = "GetKeyState", CharSet = CharSet.Auto)]
		public static extern short	GetKeyState(int nVirtKey);

		const int WM_MOUSEFIRST  = 0x0200;

		const int WM_MOUSEMOVE		= 0x0200;
		const int WM_LBUTTONDOWN	= 0x0201;
		const int WM_LBUTTONUP		= 0x0202;
		const int WM_RBUTTONDOWN	= 0x0204;
		const int  WM_RBUTTONUP		= 0x0205;
		const int WM_MBUTTONDOWN	= 0x0207;
		const int WM_MOUSEWHEEL		= 0x020A;

		const int WM_XBUTTONDOWN	= 0x020B;
		const int WM_XBUTTONUP		= 0x020C;

		const int WM_MOUSELAST = 0x020D;

		const int WHEEL_DELTA = 120;

		// Constructor
		public MouseGesture()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			PluginName = "マウスジェスチャー";
		}

		/// <summary>
		/// 使用されているリソースに後始末をします。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
		}
		#endregion

		/// <summary>
		/// Options are reset to their defaults first, so a missing or unparsable file simply leaves
		/// the defaults in place.
		/// </summary>
		public override void OnLoad()
		{
			option = new MouseGestureOption();

			if (!File.Exists(GetConfigPath() + "\\MouseGesture.xml"))
			{
				return;
			}

			XmlDocument	xml = new XmlDocument();
			try
			{
				xml.Load(GetConfigPath() + "\\MouseGesture.xml");
			}
			catch
			{
				return;
			}

			// XButtons
			LoadMouseAction(xml, "XButton1", ref option.XButton1Tag, ref option.XButton1Text);
			LoadMouseAction(xml, "XButton2", ref option.XButton2Tag, ref option.XButton2Text);
			LoadMouseAction(xml, "LeftClickWithRightButton", ref option.LeftClickWithRightButtonTag, ref option.LeftClickWithRightButtonText);
			LoadMouseAction(xml, "RightClickWithLeftButton", ref option.RightClickWithLeftButtonTag, ref option.RightClickWithLeftButtonText);

			// WheelWithRightButton
			XmlNodeList nodes = xml.DocumentElement.GetElementsByTagName("WheelWithRightButton");
			// A value is taken only when exactly one element of that name exists; none or
			// duplicates keep the default.
			if (null != nodes && 1 == nodes.Count)
			{
				option.WheelWithRightButton = Convert.ToInt32(nodes[0].InnerText);
			}

			// WheelWithAltKey
			nodes = xml.DocumentElement.GetElementsByTagName("WheelWithAltKey");
			if (null != nodes && 1 == nodes.Count)
			{
				option.WheelWithAltKey = Convert.ToInt32(nodes[0].InnerText);
			}

			// UseMouseGesture
			nodes = xml.DocumentElement.GetElementsByTagName("UseMouseGesture");
			if (null != nodes && 1 == nodes.Count)
			{
				option.UseMouseGesture = Convert.ToBoolean(nodes[0].InnerText);
			}

			// MouseGestureSensitivity
			nodes = xml.DocumentElement.GetElementsByTagName("MouseGestureSensitivity");
			if (null != nodes && 1 == nodes.Count)
			{
				option.MouseGestureSensitivity = Convert.ToInt32(nodes[0].InnerText);
			}

			// MouseGestures
			nodes = xml.DocumentElement.GetElementsByTagName("MouseGestures");
			// Each child element becomes one gesture entry in document order; with no children
			// MouseGestures stays null, which the gesture lookups treat as no gestures.
			if (1 == nodes.Count)
			{
				nodes = nodes.Item(0).ChildNodes;
				
				if (0 < nodes.Count)
				{
					option.MouseGestures = new MouseGestureInfo[nodes.Count];

					for(int i=0; i<nodes.Count; ++i)
					{
						option.MouseGestures[i] = new MouseGestureInfo();

						option.MouseGestures[i].Command	= nodes.Item(i).Attributes["Command"].InnerText;
						option.MouseGestures[i].Text	= nodes.Item(i).Attributes["Text"].InnerText;
						option.MouseGestures[i].Tag		= nodes.Item(i).Attributes["Tag"].InnerText;
					}
				}
			}
		}

		/// <summary>
		/// Writes through the refs straight into option fields, and only when exactly one element
		/// matches; otherwise they keep their "" default, meaning unassigned.
		/// </summary>
		private void LoadMouseAction(XmlDocument doc, string tagName, ref string tag, ref string text)
		{
			XmlNodeList nodes = doc.DocumentElement.GetElementsByTagName(tagName);
			if (null != nodes && 1 == nodes.Count)
			{
				tag = nodes[0].Attributes["Tag"].InnerText;
				text = nodes[0].Attributes["Text"].InnerText;
			}
		}

		public bool HasSetting()
		{
			// 設定項目がある
			return true;
		}

		/// <summary>
		/// SecurityElement.Escape replaces the five XML special characters with entities, so
		/// attribute values read back unchanged through OnLoad.
		/// </summary>
		private static string EscapeXml(string value)
		{
			return System.Security.SecurityElement.Escape(value);
		}

		/// <summary>
		/// The dialog is given the live option object and the menu from the config folder; on OK
		/// its option becomes current and the whole file is rewritten in the layout OnLoad reads.
		/// </summary>
		public void ShowSetting(IWin32Window owner)
		{
			using (CMouseGestureSettingForm SettingForm = new CMouseGestureSettingForm())
			{
				SettingForm.LoadMenu(GetConfigPath());
				SettingForm.option = option;
				
				if (DialogResult.OK == SettingForm.ShowDialog(owner))
				{
					option = SettingForm.option;
					
					// XML file output
					try
					{
						// The file is rewritten in full on every OK. Attribute values are escaped,
						// and a write error is reported, leaving whatever was written so far.
						using (StreamWriter SW = new StreamWriter(GetConfigPath() + "\\MouseGesture.xml"))
						{
							SW.Write("<MouseGestureSetting>\r\n");

							SW.Write("\t<XButton1 Tag=\"" + EscapeXml(option.XButton1Tag) + "\" Text=\"" + EscapeXml(option.XButton1Text) + "\"/>\r\n");
							SW.Write("\t<XButton2 Tag=\"" + EscapeXml(option.XButton2Tag) + "\" Text=\"" + EscapeXml(option.XButton2Text) + "\"/>\r\n");
							SW.Write("\t<LeftClickWithRightButton Tag=\"" + EscapeXml(option.LeftClickWithRightButtonTag) + "\" Text=\"" + EscapeXml(option.LeftClickWithRightButtonText) + "\"/>\r\n");
							SW.Write("\t<RightClickWithLeftButton Tag=\"" + EscapeXml(option.RightClickWithLeftButtonTag) + "\" Text=\"" + EscapeXml(option.RightClickWithLeftButtonText) + "\"/>\r\n");

							SW.Write("\t<WheelWithRightButton>" + option.WheelWithRightButton.ToString() + "</WheelWithRightButton>\r\n");
							SW.Write("\t<WheelWithAltKey>" + option.WheelWithAltKey.ToString() + "</WheelWithAltKey>\r\n");
							// bool.ToString gives "True" or "False", which Convert.ToBoolean
							// accepts on reload.
							SW.Write("\t<UseMouseGesture>" + option.UseMouseGesture.ToString() + "</UseMouseGesture>\r\n");
							SW.Write("\t<MouseGestureSensitivity>" + option.MouseGestureSensitivity.ToString() + "</MouseGestureSensitivity>\r\n");

							// With no gestures the element is left out, so a reload leaves
							// MouseGestures null again.
							if (null != option.MouseGestures)
							{
								SW.Write("\t<MouseGestures>\r\n");
								for (int i = 0; i < option.MouseGestures.Length; ++i)
								{
									SW.Write("\t\t<MouseGesture Command=\"" + EscapeXml(option.MouseGestures[i].Command)
										+ "\" Text=\"" + EscapeXml(option.MouseGestures[i].Text)
										+ "\" Tag=\"" + EscapeXml(option.MouseGestures[i].Tag) + "\" />\r\n");
								}
								SW.Write("\t</MouseGestures>\r\n");
							}

							SW.Write("</MouseGestureSetting>\r\n");

							SW.Close();
						}
					}
					catch (Exception ex)
					{
						MessageBox.Show(owner, "設定ファイルの保存に失敗しました。\r\n\r\n" + ex.Message, PluginName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
				}
			}
		}

		/// <summary>
		/// Returns true for messages the plugin has acted on or wants held back, false to leave
		/// them alone; captured is set or cleared alongside.
		/// </summary>
		public bool PreProcessMouseMessage(ref Message msg, ref bool captured)
		{
			Point	Gesture;
			int		Slant_Y, Slant_X;
			int		nDelta;

			switch (msg.Msg)
			{
			case WM_MOUSEMOVE:
				// ジェスチャー中なら、向きを検出
				if (isGesture && (MouseButtons.Right == (Control.MouseButtons & MouseButtons.Right)))
				{
					string	cmd = "";

					Gesture = Cursor.Position;

					// 上下左右の移動量を計算
					Slant_Y = Gesture.Y - GesturePoint.Y;
					Slant_X = Cursor.Position.X - GesturePoint.X;

					// A move of more than 4 pixels on either axis from GesturePoint sets captured,
					// even before a direction registers.
					if (4 < Math.Abs(Slant_X) || 4 < Math.Abs(Slant_Y))
					{
						captured = true;
					}

					// どちらの方向に移動しているか調べる
					if (Math.Abs(Slant_X) < Math.Abs(Slant_Y))
					{
						if (option.MouseGestureSensitivity < Math.Abs(Slant_Y))
						{
							GesturePoint = Cursor.Position;

							// 上下移動
							if (0 < Slant_Y)
							{
								cmd = "2";
							}
							else
							{
								cmd = "8";
							}
						}
					}
					else
					{
						if (option.MouseGestureSensitivity < Math.Abs(Slant_X))
						{
							GesturePoint = Cursor.Position;

							// 左右移動
							if (0 < Slant_X)
							{
								cmd = "6";
							}
							else
							{
								cmd = "4";
							}
						}
					}

					// Only a new direction is appended, then CheckGesture updates the status text
					// for the string so far.
					if ("" != cmd && cmd != LastGestureCommand)
					{
						GestureCommand += cmd;
						LastGestureCommand = cmd;
						CheckGesture(GestureCommand);	// コマンドチェック
					}
				}
				break;

			// Clearing bHookedRightClick stops a stale flag from swallowing this press's release;
			// gesture state is reset only when gestures are enabled.
			case WM_RBUTTONDOWN:
				bHookedRightClick = false;

				RightButtonDownPoint = GesturePoint = Cursor.Position;

				// ジェスチャー開始
				if (option.UseMouseGesture)
				{
					GestureCommand		= "";
					LastGestureCommand	= "";
					isGesture			= true;
				}
				break;

			case WM_RBUTTONUP:
				// 左ボタンが押された状態→右ボタンをアップ
				if (MouseButtons.Left == (Control.MouseButtons & MouseButtons.Left) && "" != option.RightClickWithLeftButtonTag)
				{
					MouseAction(option.RightClickWithLeftButtonTag, RightButtonDownPoint);
					bHookedLeftClick = true;
					bHookedRightClick = false;
					isGesture = false;

					captured = true;
					return true;
				}

				// ジェスチャー確認
				if (isGesture)
				{
					isGesture = false;
					captured = false;

					// An unmatched gesture falls through, so the release is still swallowed if a
					// chord or wheel action set bHookedRightClick, and otherwise passes.
					if ("" != GestureCommand && ExecGesture(GestureCommand, RightButtonDownPoint))
					{
						return true;	// マウスジェスチャー
					}
				}
				
				// 右ボタンのクリックをフック
				if (bHookedRightClick)
				{
					bHookedRightClick = false;

					captured = false;
					return true;	// コンテキストメニューとフックを抑制
				}
				break;

			// Any left press cancels a gesture in progress and forgets an earlier left-click mark.
			case WM_LBUTTONDOWN:
				bHookedLeftClick = false;
				isGesture = false;

				break;

			case WM_LBUTTONUP:
				isGesture = false;

				// 右ボタンが押された状態→左ボタンをアップ
				if (MouseButtons.Right == (Control.MouseButtons & MouseButtons.Right) && "" != option.LeftClickWithRightButtonTag)
				{
					MouseAction(option.LeftClickWithRightButtonTag, Cursor.Position);
					bHookedRightClick = true;

					captured = true;
					bHookedLeftClick = false;
					return true;
				}

				// 左ボタンのクリックをフック
				if (bHookedLeftClick)
				{
					bHookedLeftClick = false;

					captured = false;
					return true;
				}

				break;

			case WM_MOUSEWHEEL:
				isGesture = false;

				// Right-button wheel is checked first, so with both Alt and the right button down
				// the right-button setting wins; it marks the right click so releasing after
				// scrolling is swallowed.
				if ((Control.MouseButtons & MouseButtons.Right) == MouseButtons.Right && 0 != option.WheelWithRightButton)	// 右ボタン + Wheel
				{
					// The high word of wParam is the signed wheel delta, so any forward turn
					// gives +1 and any backward turn -1 regardless of size; WHEEL_DELTA is not
					// used for scaling.
					if (0 < (short)((int)msg.WParam >> 16))
					{
						nDelta = 1;
					}
					else
					{
						nDelta = -1;
					}

					WheelWithRightButton(nDelta);
					bHookedRightClick = true;
					captured = true;

					return true;
				}
				else if (0 > GetKeyState(VK_MENU) && 0 != option.WheelWithAltKey)								// Alt + Wheel
				{
					if (0 < (short)((int)msg.WParam >> 16))
					{
						nDelta = 1;
					}
					else
					{
						nDelta = -1;
					}

					WheelWithAltKey(nDelta);

					return true;
				}
				break;

			case WM_XBUTTONDOWN:
				{
					isGesture = false;

					// The high word of wParam tells which extra button: 1 or 2.
					int	nButton = ((int)msg.WParam) >> 16;

					// A press is swallowed only when that button has an action assigned; the flag
					// lets the release run it.
					if ("" != option.XButton1Tag && 1 == nButton)
					{
						XButton1 = true;
						return true;
					}

					if ("" != option.XButton2Tag && 2 == nButton)
					{
						XButton2 = true;
						return true;
					}
				}
				break;

			case WM_XBUTTONUP:
				{
					isGesture = false;

					int	nButton = ((int)msg.WParam) >> 16;

					// The action runs on release, and only if this button's press was swallowed
					// first.
					if ("" != option.XButton1Tag && 1 == nButton && XButton1)
					{
						MouseAction(option.XButton1Tag, Cursor.Position);
						return true;
					}

					if ("" != option.XButton2Tag && 2 == nButton && XButton2)
					{
						MouseAction(option.XButton2Tag, Cursor.Position);
						return true;
					}

					// A release that ran no action while either flag is set clears both flags and
					// is swallowed.
					if (XButton1 || XButton2)
					{
						XButton1 = XButton2 = false;
						return true;
					}
				}
				break;
			}

			return false;
		}

		/// <summary>
		/// Finds the first entry whose Command equals the whole string; PageTop and PageBottom
		/// scroll at the given point, any other tag goes to ExecCommand. Returns false with no list
		/// or no match, leaving the release to the later checks.
		/// </summary>
		private bool ExecGesture(string command, Point pt)
		{
			if (null == option.MouseGestures)
			{
				return false;
			}

			for (int i = 0; i < option.MouseGestures.Length; ++i)
			{
				if (option.MouseGestures[i].Command == command)
				{
					switch (option.MouseGestures[i].Tag)
					{
					case "PageTop":
						PageScrollCursorPoint(false, pt);
						break;

					case "PageBottom":
						PageScrollCursorPoint(true, pt);
						break;
						
					default:
						ExecCommand(option.MouseGestures[i].Tag);
						break;
					}

					SetStatusText("");

					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Shows the bracketed Text of an exact match; a string with no exact match clears the
		/// status, e.g. "6" when only "62" is defined.
		/// </summary>
		private void CheckGesture(string command)
		{
			if (null == option.MouseGestures)
			{
				return;
			}

			for (int i = 0; i < option.MouseGestures.Length; ++i)
			{
				if (option.MouseGestures[i].Command == command)
				{
					SetStatusText("[" + option.MouseGestures[i].Text + "]");
					return;
				}
			}

			// 途中でまちがえるとジェスチャーをキャンセル
			SetStatusText("");
		}

		/// <summary>
		/// Same tag dispatch as ExecGesture, for the single tag of a chord or extra button.
		/// </summary>
		private void MouseAction(string menuCommand, Point pt)
		{
			switch (menuCommand)
			{
			case "PageTop":
				PageScrollCursorPoint(false, pt);
				break;

			case "PageBottom":
				PageScrollCursorPoint(true, pt);
				break;
				
			default:
				ExecCommand(menuCommand);
				break;
			}
		}

		private void	WheelWithRightButton(int	nDelta)
		{
			ExecWheelAction(option.WheelWithRightButton, nDelta);
		}
		private void	WheelWithAltKey(int	nDelta)
		{
			ExecWheelAction(option.WheelWithAltKey, nDelta);
		}
		/// <summary>
		/// Settings 1 to 5 pick tab switch, history, zoom, page scroll or page move; a positive
		/// nDelta chooses the forward, next or right variant. Any other value does nothing.
		/// </summary>
		private void	ExecWheelAction(int setting, int	nDelta)
		{
			switch (setting)
			{
				case 1:
					// サイト切り替え
					if (0 < nDelta)
					{
						ExecCommand("RightTab");
					}
					else
					{
						ExecCommand("LeftTab");
					}
					
					break;

				case 2:
					// 履歴
					if (0 < nDelta)
					{
						ExecCommand("GoForward");
					}
					else
					{
						ExecCommand("GoBack");
					}

					break;

				case 3:
					// ズーム
					ZoomCursorPoint(0 < nDelta);
					break;

				case 4:
					// ページスクロール
					PageScrollCursorPoint(0 < nDelta, Cursor.Position);
					break;

				case 5:
					// ページ送り
					if (0 < nDelta)
					{
						ExecCommand("MoveNext");
					}
					else
					{
						ExecCommand("MovePrevious");
					}
					break;

				default:
					return;
			}
		}
	}

	/// <summary>
	/// Defaults used when no file exists; an empty tag string means the button or chord is
	/// unassigned, which the handlers test before acting.
	/// </summary>
	public class MouseGestureOption
	{
		public string	XButton1Tag = "";
		public string	XButton1Text = "";
		public string	XButton2Tag = "";
		public string	XButton2Text = "";

		public string	LeftClickWithRightButtonTag = "";
		public string	LeftClickWithRightButtonText = "";

		public string	RightClickWithLeftButtonTag = "";
		public string	RightClickWithLeftButtonText = "";

		/// <summary>
		/// 0 means off; 1 to 5 select an action in ExecWheelAction.
		/// </summary>
		public int		WheelWithRightButton;
		public int		WheelWithAltKey;

		public bool		UseMouseGesture = true;
		/// <summary>
		/// Pixels a move must exceed along its larger axis before a direction digit is added.
		/// </summary>
		public int		MouseGestureSensitivity = 30;
		
		public MouseGestureInfo[]	MouseGestures;
	}

	/// <summary>
	/// Command is the digit string to match, Tag the action run on match, Text the label shown in
	/// the status while drawing.
	/// </summary>
	public class MouseGestureInfo
	{
		public string	Command = "";
		public string	Tag = "";
		public string	Text= "";
	}

	/// <summary>
	/// Menu item that also carries a tag string, optionally wired to a click handler.
	/// </summary>
	public class TagMenuItem : MenuItem
	{
		public TagMenuItem(string Text, string Tag, EventHandler clickHandler)
		{
			this.Text = Text;
			this.Tag = Tag;
			this.Click+=clickHandler;
		}
		
		public TagMenuItem(string Text)
		{
			this.Text = Text;
		}
	}
}
