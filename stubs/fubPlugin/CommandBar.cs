// Stand-in for the browser's plug-in library (fubPlugin.dll): a toolbar of image buttons built
// from Mono's WinForms controls, with only the members the plug-ins call.
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace fubPlugin
{
	public enum CommandBarItemStyle
	{
		Button,
		DropDown,
		Separator
	}

	public class CommandBarItem
	{
		private const int ArrowWidth = 12;

		private string text = "";
		private bool enabled = true;
		private bool isChecked;
		internal Image image;
		internal EventHandler click;
		internal CommandBar bar;
		private readonly CommandBarItemCollection items = new CommandBarItemCollection(null);

		public CommandBarItemStyle Style;
		public event EventHandler DropDown;

		public CommandBarItem(Image image, EventHandler click) { this.image = image; this.click = click; }
		public CommandBarItem(string text, EventHandler click) { this.text = text; this.click = click; }
		public CommandBarItem(string text) { this.text = text; }
		public CommandBarItem(CommandBarItemStyle style) { Style = style; }

		public string Text { get { return text; } set { text = value; Changed(); } }
		public bool Enabled { get { return enabled; } set { enabled = value; Changed(); } }
		public bool Checked { get { return isChecked; } set { isChecked = value; Changed(); } }

		/// <summary>Sub-items, shown as a submenu when the item is in a popped-up menu.</summary>
		public CommandBarItemCollection Items { get { return items; } }

		/// <summary>The item's bounds in the client coordinates of the bar whose handle is given.</summary>
		public Rectangle ItemRectangle(IntPtr handle, int index)
		{
			CommandBar owner = Control.FromHandle(handle) as CommandBar;
			if (owner == null || index < 0 || owner.Items.Count <= index)
			{
				return Rectangle.Empty;
			}
			return owner.Bounds(index);
		}

		internal int Width(Graphics g, Font font)
		{
			if (Style == CommandBarItemStyle.Separator)
			{
				return 6;
			}
			int width = 6 + ((image != null) ? 16 : 0);
			string caption = text.Replace("\0", " ");
			if (caption.Length != 0)
			{
				width += (int)g.MeasureString(caption, font).Width + 2;
			}
			return width + ((Style == CommandBarItemStyle.DropDown) ? ArrowWidth : 0);
		}

		internal void PerformClick(Rectangle bounds, Point at)
		{
			if (!enabled || Style == CommandBarItemStyle.Separator)
			{
				return;
			}
			if (Style == CommandBarItemStyle.DropDown && bounds.Right - ArrowWidth <= at.X)
			{
				if (DropDown != null) DropDown(this, EventArgs.Empty);
				return;
			}
			if (click != null) click(this, EventArgs.Empty);
		}

		private void Changed()
		{
			if (bar != null) bar.Relayout();
		}
	}

	public class CommandBarItemCollection : IEnumerable
	{
		private readonly ArrayList list = new ArrayList();
		private readonly CommandBar bar;

		internal CommandBarItemCollection(CommandBar bar) { this.bar = bar; }

		public int Count { get { return list.Count; } }
		public CommandBarItem this[int index] { get { return (CommandBarItem)list[index]; } }

		public void Add(CommandBarItem item) { Insert(list.Count, item); }

		public void Insert(int index, CommandBarItem item)
		{
			list.Insert(index, item);
			if (bar != null) { item.bar = bar; bar.Relayout(); }
		}

		public void Remove(CommandBarItem item)
		{
			list.Remove(item);
			if (bar != null) { item.bar = null; bar.Relayout(); }
		}

		public bool Contains(CommandBarItem item) { return list.Contains(item); }
		public int IndexOf(CommandBarItem item) { return list.IndexOf(item); }

		public void Clear()
		{
			list.Clear();
			if (bar != null) bar.Relayout();
		}

		public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
	}

	public class CommandBar : Control
	{
		private readonly CommandBarItemCollection items;
		private Rectangle[] bounds = new Rectangle[0];
		private ContextMenuStrip dropDown;

		public CommandBar()
		{
			items = new CommandBarItemCollection(this);
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			Height = 22;
		}

		public CommandBarItemCollection Items { get { return items; } }

		internal Rectangle Bounds(int index) { return (index < bounds.Length) ? bounds[index] : Rectangle.Empty; }

		/// <summary>Lays the items out in rows that fit the parent's width; the bar grows a row at a time.</summary>
		internal void Relayout()
		{
			bounds = new Rectangle[items.Count];
			int maxWidth = (Parent != null && 0 < Parent.ClientSize.Width) ? Parent.ClientSize.Width : int.MaxValue;
			int x = 0, y = 0, right = 0;
			using (Graphics g = CreateGraphics())
			{
				for (int i = 0; i < items.Count; i++)
				{
					int w = items[i].Width(g, Font);
					if (0 < x && maxWidth < x + w)
					{
						x = 0;
						y += 22;
					}
					bounds[i] = new Rectangle(x, y, w, 22);
					x += w;
					right = Math.Max(right, x);
				}
			}
			Size = new Size(Math.Max(right, 1), y + 22);
			Invalidate();
		}

		protected override void OnParentChanged(EventArgs e)
		{
			base.OnParentChanged(e);
			if (Parent != null) Parent.Resize += delegate { Relayout(); };
			Relayout();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			VisualStyleAPI.DrawRebarBackground(Handle, e.Graphics, ClientRectangle, VisualStyleAPI.ThemeRebarParts.RP_BAND);
			for (int i = 0; i < items.Count && i < bounds.Length; i++)
			{
				CommandBarItem item = items[i];
				Rectangle r = bounds[i];
				if (item.Style == CommandBarItemStyle.Separator)
				{
					e.Graphics.DrawLine(SystemPens.ControlDark, r.Left + 3, r.Top + 3, r.Left + 3, r.Bottom - 3);
					continue;
				}
				if (item.Checked)
				{
					e.Graphics.FillRectangle(SystemBrushes.ControlLight, r);
				}
				e.Graphics.DrawRectangle(SystemPens.ControlDark, r.X, r.Y, r.Width - 1, r.Height - 1);
				int x = r.Left + 3;
				if (item.image != null)
				{
					e.Graphics.DrawImage(item.image, x, r.Top + 3, 16, 16);
					x += 16;
				}
				Brush brush = item.Enabled ? SystemBrushes.ControlText : SystemBrushes.GrayText;
				e.Graphics.DrawString(item.Text.Replace("\0", " "), Font, brush, x + 1, r.Top + 4);
				if (item.Style == CommandBarItemStyle.DropDown)
				{
					int ax = r.Right - 9;
					e.Graphics.FillPolygon(brush, new Point[] { new Point(ax, r.Top + 9), new Point(ax + 6, r.Top + 9), new Point(ax + 3, r.Top + 13) });
				}
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (e.Button != MouseButtons.Left)
			{
				return;
			}
			for (int i = 0; i < bounds.Length && i < items.Count; i++)
			{
				if (bounds[i].Contains(e.Location))
				{
					items[i].PerformClick(bounds[i], e.Location);
					return;
				}
			}
		}

		/// <summary>Pops the items up as a menu at the point, in the control's client coordinates.</summary>
		public void TrackDropDownChild(Control control, Point point, CommandBarItemCollection menuItems)
		{
			if (dropDown != null) dropDown.Dispose();
			dropDown = new ContextMenuStrip();
			AddMenuItems(dropDown.Items, menuItems);
			dropDown.Show(control, point);
		}

		private static void AddMenuItems(ToolStripItemCollection target, CommandBarItemCollection source)
		{
			foreach (CommandBarItem item in source)
			{
				if (item.Style == CommandBarItemStyle.Separator)
				{
					target.Add(new ToolStripSeparator());
					continue;
				}
				CommandBarItem clicked = item;
				ToolStripMenuItem menuItem = new ToolStripMenuItem(item.Text);
				menuItem.Checked = item.Checked;
				menuItem.Enabled = item.Enabled;
				if (0 < item.Items.Count)
				{
					AddMenuItems(menuItem.DropDownItems, item.Items);
				}
				else
				{
					menuItem.Click += delegate { if (clicked.click != null) clicked.click(clicked, EventArgs.Empty); };
				}
				target.Add(menuItem);
			}
		}
	}
}
