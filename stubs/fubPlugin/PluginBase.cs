// Stand-in for the browser's plug-in library (fubPlugin.dll): the base class and interfaces that
// the plug-ins derive from, with only the members they call. The browser actions are handed on to
// the host program through IPluginHost, which the browser stand-in (stubs/fub) implements.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web;
using System.Windows.Forms;

namespace fubPlugin
{
	/// <summary>The browser's side of the plug-in library, set by the host on each plug-in.</summary>
	public interface IPluginHost
	{
		void OpenTab(string url);
		void OpenTabsForWebSearch(PluginBase sender, string[] urls, string keyword);
		string GetTabURL();
		int GetTabCount();
		int GetActiveTabIndex();
		string GetTabID(int index);
		void SetActiveTab(string id);
		object GetTabDocument(int index);
		void ClearSelection(int index);
		void SelectRange(object doc, object range);
		void SetPageSearchKeyword(string keyword);
		void PageSearch(string word, bool next);
		void HighlightKeyword(string keyword);
		void ClearHighlight(string tabID);
		void ExecCommand(string command);
		void SetStatusText(string text);
		void PageScrollCursorPoint(bool bottom, Point point);
		void ZoomCursorPoint(bool zoomIn);
	}

	/// <summary>A plug-in shown in the toolbar band.</summary>
	public interface IToolbar { }

	/// <summary>A plug-in shown in the side panel.</summary>
	public interface IExplorerbar { }

	/// <summary>A plug-in that takes commands from the browser's key bindings.</summary>
	public interface IModule
	{
		void Execute(string command);
	}

	/// <summary>A plug-in told when the active tab changes or navigates.</summary>
	public interface ISyncActiveTab
	{
		void OnSelectedTabChange();
		void OnActiveTabNavigated();
	}

	/// <summary>A plug-in that sees the browser's mouse messages first.</summary>
	public interface IMouseHookModule
	{
		bool PreProcessMouseMessage(ref Message msg, ref bool captured);
		bool HasSetting();
		void ShowSetting(IWin32Window owner);
	}

	public class PluginBase : UserControl
	{
		private string pluginName = "";

		/// <summary>Set by the host when it loads the plug-in.</summary>
		public IPluginHost Host;

		public string PluginName
		{
			get { return pluginName; }
			set { pluginName = value; }
		}

		public virtual void OnLoad() { }
		public virtual void OnClosing() { }
		public virtual bool SetFocus() { return false; }
		public virtual void SetKeyword(string keyword) { }
		public virtual void Clear() { }

		#region Settings
		/// <summary>The plug-in's own settings folder, Config\&lt;assembly name&gt; beside the program.</summary>
		public string GetConfigPath()
		{
			string path = Path.Combine(Path.Combine(Application.StartupPath, "Config"), GetType().Assembly.GetName().Name);
			Directory.CreateDirectory(path);
			return path;
		}

		public int GetProfileInt(string section, string key, int defaultValue, string path)
		{
			string value = IniFile.Read(section, key, path);
			int result;
			return (value != null && int.TryParse(value.Trim(), out result)) ? result : defaultValue;
		}

		public string GetProfileString(string section, string key, string path)
		{
			return IniFile.Read(section, key, path) ?? "";
		}

		public void WriteProfileString(string section, string key, string value, string path)
		{
			IniFile.Write(section, key, value, path);
		}
		#endregion

		#region Text
		public string EncodeKeyword(string keyword)
		{
			return HttpUtility.UrlEncode(keyword, Encoding.UTF8);
		}

		public string EncodeKeyword(string keyword, string encodingName)
		{
			return HttpUtility.UrlEncode(keyword, Encoding.GetEncoding(encodingName));
		}

		/// <summary>The words of the keyword, split on half- and full-width spaces; null when there are none.</summary>
		public string[] SplitKeyword(string keyword)
		{
			if (keyword == null)
			{
				return null;
			}
			string[] words = keyword.Split(new char[] { ' ', '\u3000', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			return (0 < words.Length) ? words : null;
		}
		#endregion

		#region Browser
		public void OpenTab(string url) { if (Host != null) Host.OpenTab(url); }
		public void OpenTabsForWebSearch(string[] urls, string keyword) { if (Host != null) Host.OpenTabsForWebSearch(this, urls, keyword); }
		public string GetTabURL() { return (Host != null) ? Host.GetTabURL() : ""; }
		public int GetTabCount() { return (Host != null) ? Host.GetTabCount() : 0; }
		public int GetActiveTabIndex() { return (Host != null) ? Host.GetActiveTabIndex() : -1; }
		public string GetTabID(int index) { return (Host != null) ? Host.GetTabID(index) : null; }
		public void SetActiveTab(string id) { if (Host != null) Host.SetActiveTab(id); }
		public object GetTabDocument() { return GetTabDocument(GetActiveTabIndex()); }
		public object GetTabDocument(int index) { return (Host != null) ? Host.GetTabDocument(index) : null; }

		/// <summary>The document of frame index of doc; null past the last frame.</summary>
		public object GetFrameDocument(object doc, int index)
		{
			mshtml.HTMLDocument document = doc as mshtml.HTMLDocument;
			return (document != null && 0 <= index && index < document.Frames.Count) ? document.Frames[index] : null;
		}

		public void ClearSelection(int index) { if (Host != null) Host.ClearSelection(index); }
		public void SelectRange(object doc, object range) { if (Host != null) Host.SelectRange(doc, range); }
		public void SetPageSearchKeyword(string keyword) { if (Host != null) Host.SetPageSearchKeyword(keyword); }
		public void PageSearch(string word, bool next) { if (Host != null) Host.PageSearch(word, next); }
		public void HighlightKeyword(string keyword) { if (Host != null) Host.HighlightKeyword(keyword); }
		public void ClearHighlight() { ClearHighlight(null); }
		public void ClearHighlight(string tabID) { if (Host != null) Host.ClearHighlight(tabID); }
		public void ExecCommand(string command) { if (Host != null) Host.ExecCommand(command); }
		public void SetStatusText(string text) { if (Host != null) Host.SetStatusText(text); }
		public void PageScrollCursorPoint(bool bottom, Point point) { if (Host != null) Host.PageScrollCursorPoint(bottom, point); }
		public void ZoomCursorPoint(bool zoomIn) { if (Host != null) Host.ZoomCursorPoint(zoomIn); }
		#endregion
	}

	/// <summary>Reads and writes INI files (the Win32 private profile format).</summary>
	internal static class IniFile
	{
		private static string Normalize(string path)
		{
			return path.Replace('\\', Path.DirectorySeparatorChar);
		}

		public static string Read(string section, string key, string path)
		{
			path = Normalize(path);
			if (!File.Exists(path))
			{
				return null;
			}
			bool inSection = false;
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				if (line.StartsWith("["))
				{
					inSection = string.Equals(line.Trim('[', ']'), section, StringComparison.OrdinalIgnoreCase);
				}
				else if (inSection)
				{
					int eq = line.IndexOf('=');
					if (0 < eq && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
					{
						return line.Substring(eq + 1).Trim();
					}
				}
			}
			return null;
		}

		public static void Write(string section, string key, string value, string path)
		{
			path = Normalize(path);
			List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
			int sectionLine = -1;
			int end = lines.Count;
			for (int i = 0; i < lines.Count; i++)
			{
				string line = lines[i].Trim();
				if (line.StartsWith("["))
				{
					if (0 <= sectionLine)
					{
						end = i;
						break;
					}
					if (string.Equals(line.Trim('[', ']'), section, StringComparison.OrdinalIgnoreCase))
					{
						sectionLine = i;
					}
				}
				else if (0 <= sectionLine)
				{
					int eq = line.IndexOf('=');
					if (0 < eq && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
					{
						lines[i] = key + "=" + value;
						File.WriteAllLines(path, lines.ToArray());
						return;
					}
				}
			}
			if (sectionLine < 0)
			{
				lines.Add("[" + section + "]");
				end = lines.Count;
			}
			lines.Insert(end, key + "=" + value);
			File.WriteAllLines(path, lines.ToArray());
		}
	}

	/// <summary>Theme painting; the stand-in paints the band's plain background.</summary>
	public static class VisualStyleAPI
	{
		public enum ThemeRebarParts
		{
			RP_GRIPPER = 1,
			RP_GRIPPERVERT = 2,
			RP_BAND = 3,
			RP_CHEVRON = 4,
			RP_CHEVRONVERT = 5
		}

		public static void DrawRebarBackground(IntPtr handle, Graphics graphics, Rectangle rect, ThemeRebarParts part)
		{
			graphics.FillRectangle(SystemBrushes.Control, rect);
		}
	}
}
