using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using fub;
using fubPlugin;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the tests' window work on one thread, pumps its messages and reaches into the forms.</summary>
public static class Ui
{
	private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

	/// <summary>What the message boxes that were shown said (caption: text), closed by Answer.</summary>
	public static readonly List<string> Messages = new List<string>();

	/// <summary>The button the next message boxes are answered with.</summary>
	public static DialogResult Answer = DialogResult.OK;

	static Ui()
	{
		BlockingCollection<Action> queue = work;
		Thread thread = new Thread(delegate() { foreach (Action action in queue.GetConsumingEnumerable()) action(); });
		thread.IsBackground = true;
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		Run(delegate
		{
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += delegate { CloseMessageBoxes(); };
			timer.Start();
		});
	}

	public static void Run(Action action)
	{
		Exception error = null;
		using (ManualResetEvent done = new ManualResetEvent(false))
		{
			work.Add(delegate
			{
				try { action(); }
				catch (Exception ex) { error = ex; }
				done.Set();
			});
			done.WaitOne();
		}
		if (error != null) throw new Exception(error.Message, error);
	}

	/// <summary>Pumps messages until the condition holds; fails after the timeout.</summary>
	public static void Pump(Func<bool> until, int milliseconds = 10000)
	{
		Stopwatch watch = Stopwatch.StartNew();
		while (!until())
		{
			if (milliseconds < watch.ElapsedMilliseconds) throw new TimeoutException("condition not met in " + milliseconds + " ms");
			Application.DoEvents();
			Thread.Sleep(10);
		}
	}

	public static void Pump(int milliseconds)
	{
		Stopwatch watch = Stopwatch.StartNew();
		Pump(() => milliseconds < watch.ElapsedMilliseconds);
	}

	private static void CloseMessageBoxes()
	{
		foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
		{
			if (form.GetType().Name != "MessageBoxForm") continue;
			string text = (string)Get(form, "msgbox_text");
			lock (Messages) Messages.Add(form.Text + ": " + text);
			form.DialogResult = Answer;
		}
	}

	public static object Get(object target, string name)
	{
		for (Type type = target.GetType(); type != null; type = type.BaseType)
		{
			FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
			if (field != null) return field.GetValue(target);
			PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
			if (property != null) return property.GetValue(target, null);
		}
		throw new MissingMemberException(target.GetType().Name, name);
	}

	public static T Get<T>(object target, string name) { return (T)Get(target, name); }

	public static void Set(object target, string name, object value)
	{
		target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
	}

	public static object Call(object target, string name, params object[] args)
	{
		MethodInfo method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
			.First(m => m.Name == name && m.GetParameters().Length == args.Length);
		try { return method.Invoke(target, args); }
		catch (TargetInvocationException ex) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
	}

	/// <summary>A failure inside a dialog's modal loop, seen by When.</summary>
	public static Exception Failure;

	/// <summary>Acts on the form of the type once it is shown, from inside its modal loop.</summary>
	public static void When(string formType, Action<Form> act)
	{
		System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
		timer.Tick += delegate
		{
			Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == formType && f.Visible);
			if (form == null) return;
			timer.Dispose();
			try { act(form); }
			catch (Exception ex) { Failure = ex; form.Close(); }
		};
		timer.Start();
	}

	/// <summary>Runs xdotool against the test's X display.</summary>
	public static void Xdotool(string arguments)
	{
		using (Process process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
		{
			process.WaitForExit();
		}
		Pump(150);
	}

	/// <summary>Clicks at a point of the control with a real pointer (button 1 left, 3 right).</summary>
	public static void Click(Control control, Point point, int button = 1)
	{
		Point screen = control.PointToScreen(point);
		Xdotool("mousemove " + screen.X + " " + screen.Y);
		Xdotool("click " + button);
	}

	public static string Folder { get { return Application.StartupPath; } }

	/// <summary>Starts the browser stand-in as fub.exe does, from clean settings, with the pages in tabs.</summary>
	public static MainForm StartHost(params string[] pages)
	{
		if (Directory.Exists(Path.Combine(Folder, "Config"))) Directory.Delete(Path.Combine(Folder, "Config"), true);
		return Restart(pages);
	}

	/// <summary>Starts the browser stand-in keeping the settings the last run wrote.</summary>
	public static MainForm Restart(params string[] pages)
	{
		MainForm host = new MainForm();
		host.LoadPlugins();
		foreach (string page in pages) host.OpenTab(page);
		host.StartPosition = FormStartPosition.Manual;
		host.Location = new Point(0, 0);
		host.Show();
		Pump(300);
		return host;
	}

	public static T Plugin<T>(MainForm host) where T : class
	{
		return host.Plugins.OfType<object>().First(p => p.GetType().Name == typeof(T).Name) as T;
	}

	public static PluginBase Plugin(MainForm host, string typeName)
	{
		return host.Plugins.First(p => p.GetType().Name == typeName);
	}

	/// <summary>Writes a page into the test folder and gives its path.</summary>
	public static string Page(string name, string body)
	{
		string path = Path.Combine(Path.Combine(Folder, "pages"), name);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, "<!DOCTYPE html>\n<html><head><title>" + name + "</title></head><body>\n" + body + "\n</body></html>");
		return path;
	}

	/// <summary>The host's log lines from the given one on.</summary>
	public static List<string> Log(MainForm host, int from = 0)
	{
		return host.Log.Items.Cast<string>().Skip(from).ToList();
	}

	/// <summary>Clicks a toolbar item of a plug-in's command bar with the real pointer.</summary>
	public static void ClickItem(CommandBar bar, CommandBarItem item, int button = 1)
	{
		Rectangle rect = item.ItemRectangle(bar.Handle, bar.Items.IndexOf(item));
		Click(bar, new Point(rect.Left + 8, rect.Top + 10), button);
	}
}
