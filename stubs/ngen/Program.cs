// Stand-in for the .NET Framework's ngen.exe, doing Mono's equivalent for real:
//   ngen install <assembly file>   compiles the assembly ahead of time (mono --aot), giving <file>.so
//   ngen uninstall <assembly name> removes those compiled images (<name>.exe.so, <name>.dll.so)
// Paths are taken from the current folder, as ngen does. The exit code is that work's result.
using System;
using System.Diagnostics;
using System.IO;

static class Program
{
	static int Main(string[] args)
	{
		if (args.Length == 2 && args[0] == "install")
		{
			if (!File.Exists(args[1]))
			{
				Console.Error.WriteLine("ngen: no assembly " + args[1]);
				return 2;
			}
			ProcessStartInfo info = new ProcessStartInfo("mono", "--aot \"" + Path.GetFullPath(args[1]) + "\"");
			info.UseShellExecute = false;
			using (Process mono = Process.Start(info))
			{
				mono.WaitForExit();
				return mono.ExitCode;
			}
		}
		if (args.Length == 2 && args[0] == "uninstall")
		{
			int removed = 0;
			foreach (string image in new string[] { args[1] + ".exe.so", args[1] + ".dll.so" })
			{
				if (File.Exists(image))
				{
					File.Delete(image);
					removed++;
				}
			}
			return (0 < removed) ? 0 : 1;
		}
		Console.Error.WriteLine("usage: ngen install <assembly file> | ngen uninstall <assembly name>");
		return 1;
	}
}
