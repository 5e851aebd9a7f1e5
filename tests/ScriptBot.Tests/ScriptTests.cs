/*
 * Runs the built ScriptBot end to end and checks what it prints and its exit code. Run starts it
 * under dotnet with the script as its only argument, writes the given input to its standard input
 * and returns the printed text with the exit code. The tests expect 0 on success, 1 when no script
 * is given, and 2 after an error or when the script is not connected.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ScriptBot.Tests
{
	// Each test runs the built ScriptBot as a child process on a script written to a temp folder.
	// The SSH tests log in to the local sshd that .ci/sshd.sh starts (user and password: scriptbot).
	public class ScriptTests
	{
		/// <summary>
		/// Shared first line for the SSH cases; the theory repeats it twice to trigger the
		/// already-connected error.
		/// </summary>
		private const string Connect = "@connect localhost scriptbot scriptbot\n";

		private static (string Output, int ExitCode) Run(string script, string input = "")
		{
			var startInfo = new ProcessStartInfo("dotnet")
			{
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				UseShellExecute = false
			};
			startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ScriptBot.dll"));
			// A null script leaves the program with no argument, which the usage test relies on.
			if (script != null)
			{
				// Each call gets its own temp subfolder, so concurrent runs do not overwrite one
				// another's script.
				string path = Path.Combine(Directory.CreateTempSubdirectory("scriptbot").FullName, "script.txt");
				File.WriteAllText(path, script);
				startInfo.ArgumentList.Add(path);
			}
			using (var process = Process.Start(startInfo))
			{
				process.StandardInput.Write(input);
				// Closing input after writing it lets a script with @ask reach end of input
				// instead of waiting for more.
				process.StandardInput.Close();
				// Output is read to the end before WaitForExit, so the child is not left blocked
				// on a full output pipe.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (output, process.ExitCode);
			}
		}

		[Fact]
		public void NoArgumentPrintsUsage()
		{
			var (output, exitCode) = Run(null);
			Assert.Contains("[ScriptBot] Scripted SSH/Cmd Client", output);
			Assert.Contains("Usage: scriptbot [path-to-script-file]", output);
			Assert.Equal(1, exitCode);
		}

		[Fact]
		public void ScriptEchoesLinesAndSkipsBlanksAndComments()
		{
			var (output, exitCode) = Run("# comment\n\n@set {{a}} b\n");
			Assert.DoesNotContain("comment", output);
			Assert.Contains("[0003]: @set {{a}} b", output);
			Assert.Equal(0, exitCode);
		}

		[Fact]
		public void SetReplacesKeyInLaterLines()
		{
			var (output, exitCode) = Run("@set {{name}} two words\n@set {{q}} \"in quotes\"\n@set {{x}} {{name}}/{{q}}\n");
			// The quotes around "in quotes" are dropped when the value is stored, as this expected
			// line shows.
			Assert.Contains("[0003]: @set {{x}} two words/in quotes", output);
			Assert.Equal(0, exitCode);
		}

		[Fact]
		public void SetParsedateUsesCurrentDate()
		{
			var (output, _) = Run("@set.parsedate {{today}} yyyy-MM-dd\n@set {{x}} {{today}}\n");
			Assert.Contains("[0002]: @set {{x}} " + DateTime.Now.ToString("yyyy-MM-dd"), output);
		}

		[Fact]
		public void AskReadsValueFromInput()
		{
			var (output, exitCode) = Run("@ask {{who}} Your name\n@set {{x}} hi {{who}}\n", "Ada\n");
			Assert.Contains("Your name: ", output);
			Assert.Contains("[0002]: @set {{x}} hi Ada", output);
			Assert.Equal(0, exitCode);
		}

		[Fact]
		public void BeginSendsLinesToRemoteShellAndPrintsReply()
		{
			var (output, exitCode) = Run("@ask {{pass}} Password\n@connect localhost scriptbot {{pass}}\n@begin\necho $((6*7))\n@end\n", "scriptbot\n");
			// The echoed line keeps the placeholder, so the password typed at @ask is not printed.
			Assert.Contains("[0002]: @connect localhost scriptbot {{pass}}\n", output);
			// Carriage returns from the remote shell are removed so 42 matches on a line of its
			// own.
			Assert.Contains("\n42\n", output.Replace("\r", ""));
			Assert.Equal(0, exitCode);
		}

		[Fact]
		public void DisconnectClosesSession()
		{
			var (output, exitCode) = Run(Connect + "@disconnect\n@begin\necho hi\n");
			Assert.Contains("Not connected.", output);
			Assert.Equal(2, exitCode);
		}

		[Fact]
		public void RunlocalPrintsOutputUnlessSilent()
		{
			// The trailing slash is trimmed so the path matches what pwd prints.
			string dir = Path.GetTempPath().TrimEnd('/');
			var (output, exitCode) = Run("@runlocal " + dir + " pwd\n@runlocal.silent /usr echo hidden\n");
			Assert.Contains("\n" + dir + "\n", output);
			Assert.DoesNotContain("\nhidden", output);
			Assert.Equal(0, exitCode);
		}

		[Fact]
		public void ExitEndsWithCode()
		{
			var (output, exitCode) = Run("@exit 7\n@set {{a}} b\n");
			// The @set after @exit 7 is never echoed, showing the script stops at @exit.
			Assert.DoesNotContain("@set", output);
			Assert.Equal(7, exitCode);
		}

		[Theory]
		[InlineData("@set {{a}}\n", "Expected: @set {{key}} {{value}}")]
		[InlineData("@bogus\n", "Command not recognized: @bogus")]
		[InlineData(Connect + Connect, "SSH already connected")]
		[InlineData("@runlocal.abort-if-error /tmp false\n", "Command returned with exit code 1")]
		public void ErrorsStopWithExitCode2(string script, string message)
		{
			var (output, exitCode) = Run(script);
			// An error prints an [ERROR] line with the message on the next line.
			Assert.Contains("[ERROR]\n" + message, output);
			Assert.Equal(2, exitCode);
		}
	}
}
