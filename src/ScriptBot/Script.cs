/*
 * Interprets a script file line by line, in file order. Outside a @begin/@end block, each line is
 * a directive that defines variables, prompts for input, opens or closes one SSH session, runs a
 * local process or exits. Inside the block, each line is sent to the remote shell and its reply is
 * printed. Variables are substituted into each processed line before it is echoed or run, so a
 * variable only works on lines after the one that defines it. The SSH client and shell stream are
 * shared state: @connect creates them and DisconnectSSH clears them.
 */
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ScriptBot
{
	class Script
	{
		/// <summary>
		/// This turns false once DisconnectSSH sets ssh to null.
		/// </summary>
		private bool IsConnected { get { return ssh != null && ssh.IsConnected; } }
		private Dictionary<string, string> variables = new Dictionary<string, string>();
		private List<string> commands = new List<string>();
		private SshClient ssh;
		private ShellStream stream;
		private bool IsStarted { get; set; }

		public Script(string filePath)
		{
			commands.AddRange(File.ReadAllLines(filePath));
		}

		public void Run()
		{
			int lineNo = 0;
			// Numbering starts at 1 and counts skipped lines, so echoed numbers match file lines.
			commands.ForEach(cmd => ProcessCommand(cmd, ++lineNo));
		}

		private void ProcessCommand(string cmd, int lineNo)
		{
			if (IsStarted == false)
			{
				if (cmd.Trim() == "" || cmd.StartsWith("#")) return;
			}

			string written = cmd;
			cmd = ParseVariable(cmd);
			// For @connect the raw text is echoed, so a password held in a variable shows as its
			// key, not its value.
			Console.WriteLine($"[{lineNo.ToString("0000")}]: {(cmd.Trim().StartsWith("@connect") ? written : cmd)}");

			if (IsStarted == false)
			{
				cmd = cmd.Trim();
				while (cmd.Contains("  ")) cmd = cmd.Replace("  ", " ");
				if (cmd.StartsWith("@set "))
				{
					// With max 3 the last item keeps the rest of the line: "@set greet hello
					// world" yields "@set", "greet", "hello world".
					var args = SplitCommand(cmd, 3); // @set {{key}} {{value}}
					if (args.Length != 3) throw new Exception("Expected: @set {{key}} {{value}}");
					if (!variables.ContainsKey(args[1]))
					{
						variables.Add(args[1], args[2]);
						return;
					}
					else throw new Exception($"Variable {args[1]} already exists");
				}
				if (cmd.StartsWith("@set.parsedate "))
				{
					var args = SplitCommand(cmd, 3);
					if (args.Length != 3) throw new Exception("Expected: @set.parsedate {{key}} {{format}}");
					if (!variables.ContainsKey(args[1]))
					{
						// Stores the current local time in the given .NET format, e.g. "yyyyMMdd"
						// gives the eight-digit date.
						variables.Add(args[1], DateTime.Now.ToString(args[2]));
						return;
					}
					else throw new Exception($"Variable {args[1]} already exists");
				}
				else if (cmd.StartsWith("@ask "))
				{
					string[] args = SplitCommand(cmd, 3);  // @ask key prompt
					if (args.Length != 3) throw new Exception("Expected: @ask {{key}} {{prompt-text}}");
					if (!variables.ContainsKey(args[1]))
					{
						Console.WriteLine();
						Console.Write(args[2] + ": ");
						string val = Console.ReadLine();
						variables.Add(args[1], val);
						return;
					}
					else throw new Exception($"Variable {args[1]} already exists");
				}
				else if (cmd.StartsWith("@exit"))
				{
					string[] args = SplitCommand(cmd);  // @exit
					// "@exit 3" exits with code 3. A missing or non-numeric code exits with 0.
					// Both paths disconnect first.
					if (args.Length > 1 && int.TryParse(args[1], out int exitCode))
					{
						DisconnectSSH();
						Environment.Exit(exitCode);
						return;
					}
					else
					{
						DisconnectSSH();
						Environment.Exit(0);
						return;
					}
				}
				else if (cmd.StartsWith("@connect"))
				{
					// With no max, a password containing spaces must be quoted: @connect host user
					// "my pass".
					string[] args = SplitCommand(cmd);  // @connect {{host}} {{user}} {{pass}}
					if (args.Length != 4) throw new Exception("Expected: @connect {{host}} {{user}} {{pass}}");
					if (!IsConnected)
					{
						var connectionInfo = new ConnectionInfo(args[1], args[2], new AuthenticationMethod[]{
						new PasswordAuthenticationMethod(args[2], args[3]),
					});

						ssh = new SshClient(connectionInfo);
						ssh.Connect();
						stream = ssh.CreateShellStream("fsxterm", 100, 0, 1000, 0, 0);
						// Reads and discards the login output until 3 seconds pass without a line,
						// so it is not mixed into the first command's reply.
						SendCommandAndWaitReply("");
						return;
					}
					else throw new Exception("SSH already connected");
				}
				else if (cmd == "@disconnect")
				{
					DisconnectSSH();
					return;
				}
				else if (cmd == "@begin")
				{
					IsStarted = true;
					return;
				}
				else if (cmd.StartsWith("@runlocal"))
				{
					// With max 4, "@runlocal.silent C:\work git status -s" gives the working
					// directory "C:\work", the program "git" and the arguments "status -s".
					string[] args = SplitCommand(cmd, 4);
					if (args.Length < 3) throw new Exception("Expected: @runlocal[.options] [workdir] [cmd] [args]");
					string workdir = args[1];
					string filename = args[2];
					string arguments = args.Length > 3 ? args[3] : "";

					// Options are suffixes of the first word and can be combined, as in
					// @runlocal.silent.abort-if-error.
					bool silent = args[0].Contains(".silent");
					bool abortIfError = args[0].Contains(".abort-if-error");

					try
					{
						Process process = Process.Start(new ProcessStartInfo()
						{
							FileName = filename,
							Arguments = arguments,
							WorkingDirectory = workdir,
							CreateNoWindow = true,
							RedirectStandardOutput = true,
							UseShellExecute = false
						});

						// Standard output is read to the end before WaitForExit so the child
						// cannot block on a full pipe.
						string output = process.StandardOutput.ReadToEnd();
						if (silent == false) Console.WriteLine(output);

						process.WaitForExit();
						if (abortIfError && process.ExitCode != 0)
						{
							throw new Exception("Command returned with exit code " + process.ExitCode);
						}
					}
					catch (Exception ex)
					{
						// Only the message is kept, and Main prints it under [ERROR].
						throw new Exception(ex.Message);
					}
				}

				else throw new Exception("Command not recognized: " + cmd);
			}
			else
			{
				// Inside a block lines are not trimmed, so only an exact "@end" closes the block.
				if (cmd == "@end") IsStarted = false;
				else if (IsConnected == true) Console.WriteLine(SendCommandAndWaitReply(cmd));
				else throw new Exception("Not connected.");
			}
		}

		private void DisconnectSSH()
		{
			// Errors are swallowed and both fields are always cleared, so @exit and @disconnect
			// also work when nothing is connected.
			try
			{
				ssh?.Disconnect();
				ssh?.Dispose();
			}
			catch { }
			finally
			{
				ssh = null;
				stream = null;
			}
		}

		/// <summary>
		/// Keys are matched as plain substrings in enumeration order: with key "$h" set to "srv",
		/// "ssh $h" becomes "ssh srv".
		/// </summary>
		private string ParseVariable(string cmd)
		{
			foreach (var kvp in variables)
				cmd = cmd.Replace(kvp.Key, kvp.Value);
			return cmd;
		}

		private string SendCommandAndWaitReply(string command, int waitsec = 3)
		{
			if (!IsConnected) throw new Exception("Not connected");

			stream.WriteLine(command);

			var list = new List<string>();
			string line;
			// Reading stops at the first gap of waitsec seconds (default 3) with no complete line.
			while ((line = stream.ReadLine(TimeSpan.FromSeconds(waitsec))) != null)
			{
				if (line.IndexOf('\u001B') > 0) line = line.Substring(0, line.IndexOf('\u001B'));
				else if (line.IndexOf('\u001B') == 0) line = "";
				list.Add(line);
			}

			list = list.Where(x => x.Trim() != "").ToList();
			return String.Join("\n", list);
		}

		/// <summary>
		/// Splits on spaces outside double quotes. Quote characters toggle quoting and are dropped,
		/// so a "b c" d gives a, b c, d.
		/// </summary>
		private string[] SplitCommand(string cmd, int max = int.MaxValue)
		{
			var list = new List<string>();

			bool quotesDetected = false;
			string item = "";
			foreach (var c in cmd)
			{
				// A character is kept if it is neither a space nor a quote, if it is a space
				// inside quotes, or if it is any non-quote once max-1 items exist.
				if (c != ' ' && c != '"' || (c == ' ' && quotesDetected) || (c == '"' == false && list.Count >= max - 1))
				{
					item += c;
					continue;
				}
				if (c == '"') quotesDetected = !quotesDetected;
				else // space detected
				{
					item = item.Trim();
					if (item != "") list.Add(item);
					item = "";
				}
			}

			// The final item has no trailing space to flush it, so it is added here.
			item = item.Trim();
			if (item != "") list.Add(item);
			return list.ToArray();
		}
	}
}
