/*
 * Installs an assembly resolver that loads DLLs embedded as manifest resources, prints a banner,
 * then runs the script file named by the first argument. The process exits with 1 when no argument
 * is given, 0 after a finished run, and 2 on any exception, whose message is printed.
 */
using System;
using System.Linq;
using System.Reflection;

namespace ScriptBot
{
	class Program
	{
		static void Main(string[] args)
		{
			// Runs only when normal probing fails. The requested simple name plus ".dll" is
			// matched against the end of each resource name, so "Renci.SshNet" finds a resource
			// ending in "Renci.SshNet.dll".
			AppDomain.CurrentDomain.AssemblyResolve += (sender, bargs) =>
			{
				String dllName = new AssemblyName(bargs.Name).Name + ".dll";
				var assem = Assembly.GetExecutingAssembly();
				var resourceName = assem.GetManifestResourceNames().FirstOrDefault(rn => rn.EndsWith(dllName));

				if (resourceName == null) return null; // Not found, maybe another handler will find it

				using (var stream = assem.GetManifestResourceStream(resourceName))
				{
					var assemblyData = new Byte[stream.Length];
					stream.Read(assemblyData, 0, assemblyData.Length);
					return Assembly.Load(assemblyData);
				}
			};

			Console.WriteLine("[ScriptBot] Scripted SSH/Cmd Client v1.01 (C)2021 www.vendor.example (use at your own risk).");
			Console.WriteLine();

			if (args.Length == 0) {
				Console.WriteLine("Usage: scriptbot [path-to-script-file]");
				Environment.Exit(1);
				return;
			}

			try
			{
				var script = new Script(args[0]);
				script.Run();
				Environment.Exit(0);
			}
			catch (Exception ex)
			{
				Console.WriteLine();
				Console.WriteLine("[ERROR]");
				Console.WriteLine(ex.Message);
				Console.WriteLine();
				Environment.Exit(2);
			}
		}
	}
}
