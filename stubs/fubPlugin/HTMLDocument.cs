// Stand-in for the browser engine's document interfaces (mshtml) and a plain document over a
// page's HTML that implements them: text, ranges that find and paste, elements by id, style sheets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace mshtml
{
	public interface IHTMLDocument2
	{
		IHTMLElement body { get; }
		IHTMLElementCollection all { get; }
		IHTMLStyleSheetsCollection styleSheets { get; }
	}

	public interface IHTMLDocument5
	{
		string compatMode { get; }
	}

	public interface IHTMLElement
	{
		string id { get; }
		string innerText { get; }
		string innerHTML { get; set; }
		object getAttribute(string name, int flags);
		void setAttribute(string name, object value, int flags);
	}

	public interface IHTMLBodyElement
	{
		IHTMLTxtRange createTextRange();
	}

	public interface IHTMLElementCollection
	{
		object item(object name, object index);
	}

	public interface IHTMLTxtRange
	{
		string text { get; }
		bool findText(string text, int count, int flags);
		void pasteHTML(string html);
		int moveStart(string unit, int count);
		void moveToElementText(IHTMLElement element);
	}

	public interface IHTMLStyleSheetsCollection
	{
		int length { get; }
		object item(ref object index);
	}

	public interface IHTMLStyleSheet
	{
		IHTMLStyleSheetRulesCollection rules { get; }
	}

	public interface IHTMLStyleSheetRulesCollection
	{
		int length { get; }
		IHTMLStyleSheetRule item(int index);
	}

	public interface IHTMLStyleSheetRule
	{
		string selectorText { get; }
		IHTMLRuleStyle style { get; }
	}

	public interface IHTMLRuleStyle
	{
		string cssText { get; set; }
	}

	/// <summary>A page: the HTML before the body's content, the content, and what follows it.</summary>
	public class HTMLDocument : IHTMLDocument2, IHTMLDocument5, IHTMLElementCollection, IHTMLStyleSheetsCollection
	{
		private static readonly Regex BlockTag = new Regex("^(br|p|div|li|tr|h[1-6]|table|ul|ol|hr|blockquote|pre|dt|dd|title)$", RegexOptions.IgnoreCase);
		private static readonly Regex HighlightTag = new Regex(@"<span name='fubHighlight'[^>]*>", RegexOptions.IgnoreCase);

		private readonly string head, tail;
		private string content;
		private readonly HTMLElement bodyElement;
		private readonly List<StyleSheet> sheets = new List<StyleSheet>();
		private TextMap map;

		/// <summary>The documents of the page's frames, in document order.</summary>
		public readonly List<HTMLDocument> Frames = new List<HTMLDocument>();

		/// <summary>Raised when the content changes.</summary>
		public event EventHandler Changed;

		/// <summary>A page read from the folder: each frame or iframe that names a local file is loaded as a document of its own.</summary>
		public HTMLDocument(string html, string folder) : this(html)
		{
			foreach (Match frame in Regex.Matches(html, @"<i?frame\b[^>]*?\ssrc\s*=\s*['""]?([^'""\s>]+)", RegexOptions.IgnoreCase))
			{
				string src = HttpUtility.HtmlDecode(frame.Groups[1].Value);
				string path = src.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(src).LocalPath : Path.Combine(folder, src);
				if (File.Exists(path)) Frames.Add(new HTMLDocument(File.ReadAllText(path), Path.GetDirectoryName(path)));
			}
		}

		public HTMLDocument(string html)
		{
			Match open = Regex.Match(html, @"<body[^>]*>", RegexOptions.IgnoreCase);
			int start = open.Success ? open.Index + open.Length : 0;
			int end = html.IndexOf("</body", start, StringComparison.OrdinalIgnoreCase);
			if (end < 0) end = html.Length;
			head = html.Substring(0, start);
			content = html.Substring(start, end - start);
			tail = html.Substring(end);
			bodyElement = new HTMLElement(this, null);
			// Only style blocks before the body's content become sheets, so a page without a body
			// tag gets none. MSHTML's styleSheets also lists linked style sheets and style blocks
			// inside the body.
			foreach (Match style in Regex.Matches(head, @"<style[^>]*>(.*?)</style>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
			{
				sheets.Add(new StyleSheet(style.Groups[1].Value));
			}
			// Any doctype that begins with "html" gives standards mode here, and a page without
			// one gives quirks mode. MSHTML also weighs the doctype's public identifier, so some
			// doctypes that pass this test give quirks mode there.
			compatMode = Regex.IsMatch(html, @"^\s*<!DOCTYPE\s+html", RegexOptions.IgnoreCase) ? "CSS1Compat" : "BackCompat";
		}

		public IHTMLElement body { get { return bodyElement; } }
		public IHTMLElementCollection all { get { return this; } }
		public IHTMLStyleSheetsCollection styleSheets { get { return this; } }
		public string compatMode { get; private set; }
		public string Html { get { return head + content + tail; } }

		/// <summary>The body's content.</summary>
		public string Content
		{
			get { return content; }
			set
			{
				content = value;
				map = null;
				if (Changed != null) Changed(this, EventArgs.Empty);
			}
		}

		internal TextMap Map
		{
			get
			{
				if (map == null) map = new TextMap(content);
				return map;
			}
		}

		public string Text { get { return Map.Text; } }

		object IHTMLElementCollection.item(object name, object index)
		{
			// The index argument is ignored and a new element for the first match of the id is
			// returned, or null; MSHTML can also match by name and gives a collection when several
			// elements share the name or id.
			return (FindElement(name as string) != null) ? new HTMLElement(this, (string)name) : null;
		}

		int IHTMLStyleSheetsCollection.length { get { return sheets.Count; } }
		object IHTMLStyleSheetsCollection.item(ref object index) { return sheets[Convert.ToInt32(index)]; }

		/// <summary>The start tag of the element with the id, and where its content starts and ends.</summary>
		internal int[] FindElement(string id)
		{
			if (id == null)
			{
				return new int[] { 0, 0, content.Length };
			}
			Match m = Regex.Match(content, @"<(\w+)[^>]*\sid\s*=\s*['""]?" + Regex.Escape(id) + @"['""\s>/][^>]*>", RegexOptions.IgnoreCase);
			if (!m.Success)
			{
				return null;
			}
			int contentStart = m.Index + m.Length;
			return new int[] { m.Index, contentStart, EndOfElement(m.Groups[1].Value, contentStart) };
		}

		/// <summary>Where the element whose content starts at start ends, nested elements of its name counted.</summary>
		private int EndOfElement(string tag, int start)
		{
			Regex tags = new Regex("<(/?)" + tag + @"\b[^>]*>", RegexOptions.IgnoreCase);
			int depth = 1;
			for (Match m = tags.Match(content, start); m.Success; m = m.NextMatch())
			{
				depth += (m.Groups[1].Value == "/") ? -1 : 1;
				if (depth == 0) return m.Index;
			}
			return content.Length;
		}

		/// <summary>Replaces content[start, end) with html.</summary>
		internal void Replace(int start, int end, string html)
		{
			Content = content.Substring(0, start) + html + content.Substring(end);
		}

		/// <summary>The highlighted stretches of the text: start, length and colour of each.</summary>
		public List<KeyValuePair<int[], string>> Highlights()
		{
			List<KeyValuePair<int[], string>> list = new List<KeyValuePair<int[], string>>();
			foreach (Match m in HighlightTag.Matches(content))
			{
				int start = Map.TextIndex(m.Index + m.Length);
				int end = Map.TextIndex(EndOfElement("span", m.Index + m.Length));
				Match color = Regex.Match(m.Value, @"background-color:\s*([^;'""]+)");
				list.Add(new KeyValuePair<int[], string>(new int[] { start, end - start }, color.Success ? color.Groups[1].Value.Trim() : "yellow"));
			}
			return list;
		}

		/// <summary>Removes the highlight spans whose start tag goes on with marker, keeping their text.</summary>
		public void ClearHighlights(string marker)
		{
			Regex inner = new Regex(@"<span name='fubHighlight'" + Regex.Escape(marker) + @"[^>]*>((?:(?!<span).)*?)</span>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			string html = content;
			for (string last = null; last != html; )
			{
				last = html;
				html = inner.Replace(html, "$1");
			}
			if (html != content) Content = html;
		}

		/// <summary>The text of the body and, for each character, where it stands in the HTML.</summary>
		internal class TextMap
		{
			public readonly string Text;
			private readonly List<int> starts = new List<int>();
			private readonly List<int> ends = new List<int>();

			public TextMap(string html)
			{
				StringBuilder text = new StringBuilder();
				for (int i = 0; i < html.Length; )
				{
					char c = html[i];
					if (c == '<')
					{
						int close = html.IndexOf('>', i);
						if (close < 0) close = html.Length - 1;
						Match name = Regex.Match(html.Substring(i + 1, close - i), @"^/?(\w+)");
						string tag = name.Groups[1].Value.ToLower();
						if ((tag == "script" || tag == "style") && !name.Value.StartsWith("/"))
						{
							int endTag = html.IndexOf("</" + tag, close, StringComparison.OrdinalIgnoreCase);
							close = (endTag < 0) ? html.Length - 1 : html.IndexOf('>', endTag);
							if (close < 0) close = html.Length - 1;
						}
						else if (BlockTag.IsMatch(tag) && 0 < text.Length && text[text.Length - 1] != '\n')
						{
							if (text[text.Length - 1] == ' ') Pop(text);
							Add(text, '\r', i, i);
							Add(text, '\n', i, i);
						}
						i = close + 1;
					}
					else if (c == '&' && 0 < html.IndexOf(';', i) && html.IndexOf(';', i) - i < 10)
					{
						int semi = html.IndexOf(';', i);
						foreach (char d in HttpUtility.HtmlDecode(html.Substring(i, semi - i + 1)))
						{
							Add(text, d, i, semi + 1);
						}
						i = semi + 1;
					}
					else if (char.IsWhiteSpace(c))
					{
						if (0 < text.Length && text[text.Length - 1] != ' ' && text[text.Length - 1] != '\n')
						{
							Add(text, ' ', i, i + 1);
						}
						i++;
					}
					else
					{
						Add(text, c, i, i + 1);
						i++;
					}
				}
				Text = text.ToString();
			}

			private void Add(StringBuilder text, char c, int start, int end)
			{
				text.Append(c);
				starts.Add(start);
				ends.Add(end);
			}

			private void Pop(StringBuilder text)
			{
				text.Length--;
				starts.RemoveAt(starts.Count - 1);
				ends.RemoveAt(ends.Count - 1);
			}

			public int HtmlStart(int index) { return starts[index]; }
			public int HtmlEnd(int index) { return ends[index]; }

			/// <summary>The first character that stands at or after the HTML offset.</summary>
			public int TextIndex(int htmlOffset)
			{
				for (int i = 0; i < starts.Count; i++)
				{
					if (htmlOffset <= starts[i]) return i;
				}
				return starts.Count;
			}
		}
	}

	/// <summary>An element of the document, the body when its id is null.</summary>
	public class HTMLElement : IHTMLElement, IHTMLBodyElement
	{
		private readonly HTMLDocument document;
		private readonly string elementId;
		private readonly Dictionary<string, object> attributes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		internal HTMLElement(HTMLDocument document, string id)
		{
			this.document = document;
			this.elementId = id;
		}

		internal HTMLDocument Document { get { return document; } }
		public string id { get { return elementId; } }

		public string innerText
		{
			get
			{
				int[] at = document.FindElement(elementId);
				return new HTMLDocument.TextMap(document.Content.Substring(at[1], at[2] - at[1])).Text;
			}
		}

		public string innerHTML
		{
			get
			{
				int[] at = document.FindElement(elementId);
				return document.Content.Substring(at[1], at[2] - at[1]);
			}
			set
			{
				int[] at = document.FindElement(elementId);
				document.Replace(at[1], at[2], value);
			}
		}

		public object getAttribute(string name, int flags)
		{
			object value;
			// Attributes live only in this object's dictionary, not in the HTML. So markup
			// attributes are never seen, and an element fetched again by id starts empty. MSHTML
			// reads and writes the element's real attributes.
			return attributes.TryGetValue(name, out value) ? value : null;
		}

		public void setAttribute(string name, object value, int flags)
		{
			attributes[name] = value;
		}

		public IHTMLTxtRange createTextRange()
		{
			return new HTMLTxtRange(document, 0, document.Text.Length);
		}
	}

	/// <summary>A stretch of the document's text, from Start up to End.</summary>
	public class HTMLTxtRange : IHTMLTxtRange
	{
		private readonly HTMLDocument document;

		public int Start;
		public int End;

		internal HTMLTxtRange(HTMLDocument document, int start, int end)
		{
			this.document = document;
			Start = start;
			End = end;
		}

		public string text { get { return document.Text.Substring(Start, End - Start); } }

		/// <summary>Finds the text from the range's start on, without regard to case, and moves the range onto it.</summary>
		public bool findText(string text, int count, int flags)
		{
			// The count and flags arguments are ignored, and the search always runs without regard
			// to case up to the end of the text. In MSHTML, count limits how far the search goes
			// and in which direction, and flags can ask for whole-word or case-sensitive matching.
			int index = (text.Length == 0 || document.Text.Length < Start) ? -1 : document.Text.IndexOf(text, Start, StringComparison.OrdinalIgnoreCase);
			if (index < 0)
			{
				return false;
			}
			Start = index;
			End = index + text.Length;
			return true;
		}

		/// <summary>Replaces the range's HTML; the range then lies, empty, after what was pasted.</summary>
		public void pasteHTML(string html)
		{
			HTMLDocument.TextMap map = document.Map;
			int htmlStart = (Start < map.Text.Length) ? map.HtmlStart(Start) : document.Content.Length;
			int htmlEnd = (Start < End) ? map.HtmlEnd(End - 1) : htmlStart;
			document.Replace(htmlStart, htmlEnd, html);
			Start = End = document.Map.TextIndex(htmlStart + html.Length);
		}

		public int moveStart(string unit, int count)
		{
			// Every unit is taken as characters, and count is returned even when the start is
			// clamped at either end of the text. MSHTML honours units such as word or sentence and
			// returns how many units it actually moved.
			Start = Math.Max(0, Math.Min(document.Text.Length, Start + count));
			if (End < Start) End = Start;
			return count;
		}

		public void moveToElementText(IHTMLElement element)
		{
			int[] at = document.FindElement(element.id);
			Start = document.Map.TextIndex(at[1]);
			End = document.Map.TextIndex(at[2]);
		}
	}

	internal class StyleSheet : IHTMLStyleSheet, IHTMLStyleSheetRulesCollection
	{
		private readonly List<Rule> list = new List<Rule>();

		public StyleSheet(string css)
		{
			foreach (Match m in Regex.Matches(css, @"([^{}]+)\{([^}]*)\}"))
			{
				list.Add(new Rule(m.Groups[1].Value.Trim(), m.Groups[2].Value.Trim()));
			}
		}

		public IHTMLStyleSheetRulesCollection rules { get { return this; } }
		public int length { get { return list.Count; } }
		public IHTMLStyleSheetRule item(int index) { return list[index]; }

		private class Rule : IHTMLStyleSheetRule, IHTMLRuleStyle
		{
			public Rule(string selector, string css) { selectorText = selector; cssText = css; }
			public string selectorText { get; private set; }
			public IHTMLRuleStyle style { get { return this; } }
			/// <summary>
			/// Setting cssText only stores the string and changes nothing else in the document; in
			/// MSHTML it restyles the page.
			/// </summary>
			public string cssText { get; set; }
		}
	}
}
