// Stand-in for the update server that up2date asks. It serves a folder laid out like the
// installed program (fub.exe, Plugins/...) on a local address:
//   <prefix>x/fub_latest_version.php        the RSS 1.0 feed, an item per file, with the files' dates
//   <prefix>latest_version/<path>.zip       the file at <path>, zipped
// Run: mono updateserver.exe <folder> [prefix, default http://127.0.0.1:18080/]
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace updateserver
{
	/// <summary>
	/// Serves a folder over HttpListener on a background thread, while Main checks the folder,
	/// starts the listener and then sleeps forever. Serve takes one request at a time, and Answer
	/// maps its unescaped path either to Feed or to Zip. Feed builds an RDF/RSS document listing
	/// every file under the folder, with its size and its last-write time shown at UTC+9. Zip packs
	/// the single requested file. Unknown paths, and paths resolving outside the folder, get 404,
	/// and each response is closed in a finally block even when Answer throws.
	/// </summary>
	public class UpdateServer
	{
		private const string Rss = "http://purl.org/rss/1.0/";
		private const string Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
		private const string Dc = "http://purl.org/dc/elements/1.1/";

		private readonly string folder;
		private readonly string prefix;
		private readonly HttpListener listener = new HttpListener();

		public UpdateServer(string folder, string prefix)
		{
			this.folder = Path.GetFullPath(folder);
			this.prefix = prefix;
			listener.Prefixes.Add(prefix);
		}

		public static void Main(string[] args)
		{
			if (args.Length < 1 || !Directory.Exists(args[0]))
			{
				Console.Error.WriteLine("usage: updateserver.exe <folder> [prefix]");
				Environment.Exit(1);
			}
			UpdateServer server = new UpdateServer(args[0], (1 < args.Length) ? args[1] : "http://127.0.0.1:18080/");
			server.Start();
			Console.WriteLine("Serving " + server.folder + " at " + server.prefix);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Close();
		}

		private void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				try
				{
					Answer(context);
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine(ex);
				}
				finally
				{
					context.Response.Close();
				}
			}
		}

		private void Answer(HttpListenerContext context)
		{
			string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
			Console.WriteLine(context.Request.HttpMethod + " " + path);
			byte[] body;
			if (path == "/x/fub_latest_version.php")
			{
				context.Response.ContentType = "application/xml";
				body = Feed();
			}
			else if (path.StartsWith("/latest_version/") && path.EndsWith(".zip"))
			{
				string file = Path.Combine(folder, path.Substring("/latest_version/".Length, path.Length - "/latest_version/".Length - 4));
				if (!File.Exists(Path.GetFullPath(file)) || !Path.GetFullPath(file).StartsWith(folder))
				{
					context.Response.StatusCode = 404;
					return;
				}
				context.Response.ContentType = "application/zip";
				body = Zip(file);
			}
			else
			{
				context.Response.StatusCode = 404;
				return;
			}
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
		}

		private static string Date(DateTime time)
		{
			return new DateTimeOffset(time.ToUniversalTime()).ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-dd'T'HH:mm':00+09:00'");
		}

		/// <summary>The feed: an item per file of the folder, and the newest date on the channel.</summary>
		public byte[] Feed()
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("rdf", "RDF", Rdf);
			doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
			doc.AppendChild(root);
			XmlElement channel = doc.CreateElement("channel", Rss);
			root.AppendChild(channel);
			string rootUri = prefix + "latest_version/";
			channel.SetAttribute("about", Rdf, rootUri);
			Add(channel, "title", Rss, "fub latest version");
			Add(channel, "link", Rss, rootUri);
			Add(channel, "description", Rss, "fubの更新情報");
			XmlElement channelDate = Add(channel, "date", Dc, "");
			DateTime newest = DateTime.MinValue;
			string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
			Array.Sort(files, StringComparer.Ordinal);
			foreach (string file in files)
			{
				string relative = file.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
				DateTime time = File.GetLastWriteTime(file);
				if (newest < time) newest = time;
				XmlElement item = doc.CreateElement("item", Rss);
				item.SetAttribute("about", Rdf, rootUri + relative + ".zip");
				Add(item, "title", Rss, Path.GetFileName(file) + ".zip");
				Add(item, "link", Rss, rootUri + relative + ".zip");
				Add(item, "description", Rss, relative + " (" + new FileInfo(file).Length + " bytes)");
				Add(item, "date", Dc, Date(time));
				root.AppendChild(item);
			}
			channelDate.InnerText = Date(newest);
			using (MemoryStream stream = new MemoryStream())
			{
				doc.Save(stream);
				return stream.ToArray();
			}
		}

		private static XmlElement Add(XmlElement parent, string name, string ns, string text)
		{
			XmlElement element = parent.OwnerDocument.CreateElement((ns == Dc) ? "dc" : "", name, ns);
			element.InnerText = text;
			parent.AppendChild(element);
			return element;
		}

		/// <summary>The file zipped under its own name, with its date.</summary>
		public static byte[] Zip(string file)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true, Encoding.UTF8))
				{
					ZipArchiveEntry entry = zip.CreateEntry(Path.GetFileName(file));
					entry.LastWriteTime = File.GetLastWriteTime(file);
					using (Stream output = entry.Open())
					using (FileStream input = File.OpenRead(file))
					{
						input.CopyTo(output);
					}
				}
				return stream.ToArray();
			}
		}
	}
}
