/*
 * Runs the tool as a separate mono process with GACTOOL_GAC_ROOT pointing at a temporary folder,
 * so install and uninstall touch only that folder. It also calls the tool's private argument
 * parser through reflection to check its error messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace Net48.Tests
{
	public class GacToolTests
	{
		/// <summary>
		/// Finds the tool by replacing the test folder name in the base directory with the tool's
		/// build folder name.
		/// </summary>
		private static readonly string GacTool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("tests/Net48", "002_RentaRelGACTool"), "GACTool.exe");

		private static int Run(string root, params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + GacTool + "\" " + string.Join(" ", args)) { UseShellExecute = false };
			info.EnvironmentVariables["GACTOOL_GAC_ROOT"] = root;
			using (Process process = Process.Start(info))
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		[Fact]
		public void InstallsIntoAndRemovesFromTheGac()
		{
			string root = global::Net48.Tests.Host.TempFolder();
			string assembly = typeof(System.Xml.Linq.XElement).Assembly.Location;
			Assert.Equal(0, Run(root, "-i", "\"" + assembly + "\""));
			// An installed assembly is expected under mono/gac/<assembly name> inside the
			// temporary root.
			string installed = Path.Combine(root, "mono", "gac", "System.Xml.Linq");
			Assert.NotEmpty(Directory.GetFiles(installed, "System.Xml.Linq.dll", SearchOption.AllDirectories));
			Assert.Equal(0, Run(root, "/U", "System.Xml.Linq"));
			Assert.False(Directory.Exists(installed));
		}

		[Fact]
		public void ArgumentsAreCheckedBeforeTheCache()
		{
			MethodInfo parse = Assembly.LoadFrom(GacTool).GetType("RentaRel.GACTool.Program").GetMethod("ParseArguments", BindingFlags.NonPublic | BindingFlags.Static);
			Func<string[], string> error = args =>
			{
				try { parse.Invoke(null, new object[] { args }); return null; }
				catch (TargetInvocationException e) { return e.InnerException.Message; }
			};
			Assert.Equal("Invalid arguments to RentaRel GACTool.", error(new[] { "-i" }));
			Assert.Equal("The only acceptable command arguments are -I and -U.", error(new[] { "-x", "a" }));
			Assert.Equal("File not found : /no/such.dll", error(new[] { "/i", "/no/such.dll" }));
			// Uninstall takes an assembly name, so a file that does not exist is no error for -u.
			Assert.Null(error(new[] { "-u", "/no/such.dll" }));
		}
	}
}
