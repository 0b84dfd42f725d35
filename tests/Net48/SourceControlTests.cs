/*
 * Runs the source-control actions, loaded by name from the FBTFSourceControl assembly, against a
 * test host whose options page points at a stub tf executable. Each test then checks the host log
 * for the expected output. The Host helper lays down default action properties, applies the test's
 * overrides, then fills the options page. The tests cover the echoed command line, validation of
 * the executable path, password masking, version selector choice, path name splitting and the
 * check-in outcome when there is nothing to check in.
 */
using System;
using System.IO;
using Xunit;

namespace Net48.Tests
{
	public class SourceControlTests
	{
		/// <summary>
		/// Resolved five directories above the test output folder, so the stub must sit under
		/// stubs/bin at the repository root.
		/// </summary>
		private static readonly string Tf = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/bin/tf.exe"));

		private static object Action(string name)
		{
			// The type lookup throws if the name is missing, and passing true lets a non-public
			// parameterless constructor be used.
			return Activator.CreateInstance(System.Reflection.Assembly.Load("FBTFSourceControl").GetType("FBTFSourceControl." + name, true), true);
		}

		private static Host Host(string tf, params string[] properties)
		{
			// Defaults select the latest version, no credentials, no locks and a single path name
			// "a" that is ignored unless usePathNames is turned on.
			Host host = new Host(new[] { "UseCredentials", "false", "useCustomWorkspacePath", "false", "usePathNames", "false", "recursePathNames", "false",
				"versionLatest", "true", "versionDate", "false", "versionChangeset", "false", "versionLabel", "false", "versionWorkspace", "false",
				"LockCheckOut", "false", "LockCheckIn", "false", "Comment", "", "Pathnames", "a" });
			// Overrides come as name/value pairs written after the defaults, so they win; an odd
			// count throws when reading properties[i + 1].
			for (int i = 0; i < properties.Length; i += 2) host.Context.Store.set_PropertyAsString(properties[i], properties[i + 1]);
			// Executable path, empty default credentials and the temp folder as workspace path
			// live on this options page, not in the action's own store.
			HostStandIn.PropertyStore options = host.Context.Page("Version Control Systems", "Team Foundation Source Control");
			options.set_PropertyAsString("ExecutablePath", tf);
			options.set_PropertyAsString("DefUsername", "");
			options.set_PropertyAsString("DefToken", "");
			options.set_PropertyAsString("defaultWorkspacePath", Path.GetTempPath());
			return host;
		}

		/// <summary>
		/// Each row gives the action, the exact bracketed argument list the stub echoes, and
		/// property pairs. A multi-line comment arrives as "x y", a label scope is joined to the
		/// name with @ and left off when empty, and a shelveset owner follows the name after a
		/// semicolon.
		/// </summary>
		[Theory]
		[InlineData("GetAction", "tf [get] [.] [/recursive] [/noprompt]", "All", "false", "Overwrite", "false", "Pretend", "false")]
		[InlineData("AddAction", "tf [Add] [a] [/lock:none] [/noprompt]", "usePathNames", "true", "", "")]
		[InlineData("DeleteAction", "tf [delete] [/lock:none] [a]", "usePathNames", "true", "", "")]
		[InlineData("CheckOutAction", "tf [checkout] [/lock:checkout] [a]", "usePathNames", "true", "LockCheckOut", "true")]
		[InlineData("LockAction", "tf [lock] [a] [/lock:checkin] [/noprompt]", "usePathNames", "true", "LockCheckIn", "true")]
		[InlineData("CheckInAction", "tf [checkin] [/comment:x y] [/noprompt] [/recursive]", "Comment", "x\ny", "Override", "false", "usePathnames", "false")]
		[InlineData("LabelAction", "tf [label] [L 1@$/P] [/owner:DOMAIN\\o] [a] [/version:T] [/child:merge] [/recursive]", "labelname", "L 1", "labelscope", "$/P", "labelowner", "DOMAIN\\o", "childReplace", "false", "childMerge", "true")]
		[InlineData("LabelAction", "tf [label] [L] [/owner:o] [a] [/version:T] [/child:merge] [/recursive]", "labelname", "L", "labelscope", "", "labelowner", "o", "childReplace", "false", "childMerge", "true")]
		[InlineData("BranchAction", "tf [branch] [$/A] [$/B b] [/version:T] [/lock:none] [/noprompt] [/recursive]", "fromPath", "$/A", "toPath", "$/B b", "doGet", "true")]
		[InlineData("MergeAction", "tf [merge] [/recursive] [/discard] [/version:T] [/preview] [/noprompt] [$/A] [$/B]", "fromPath", "$/A", "toPath", "$/B", "force", "false", "candidate", "false", "discard", "true", "preview", "true", "baseless", "false")]
		[InlineData("DeleteShelveSetAction", "tf [shelve] [/delete] [s;o]", "shelvesetname", "s", "useOwner", "true", "Owner", "o")]
		[InlineData("DeleteShelveSetAction", "tf [shelve] [/delete] [Nightly build fix;CORP\\dave]", "shelvesetname", "Nightly build fix", "useOwner", "true", "Owner", "CORP\\dave")]
		[InlineData("MapWorkFolderAction", "tf [workfold] [/map] [/s:http://s] [$/A] [/tmp]", "localPath", "/tmp", "serverName", "http://s", "useWorkspace", "false", "remotePath", "$/A")]
		public void EachActionRunsItsCommandThroughTf(string action, string echo, params string[] properties)
		{
			Host host = Host(Tf, properties);
			Assert.True(host.Run(Action(action)), host.Log.ToString());
			// Matching through the trailing newline means the whole argument list must match, not
			// just its beginning.
			Assert.True(host.Log.ToString().Contains("[Information] " + echo + Environment.NewLine), host.Log.ToString());
		}

		[Fact]
		public void ValidationFailsWithoutAnExecutable()
		{
			// An empty executable path makes Run return false with a validation error instead of
			// starting a process.
			Host host = Host("");
			Assert.False(host.Run(Action("GetAction")));
			Assert.Contains("Validation error: Executable Path:", host.Log.ToString());
		}

		[Fact]
		public void PasswordIsMaskedInTheLogButReachesTf()
		{
			// The token is a variable reference, so it only resolves because the Secret variable
			// is set below before Run.
			Host host = Host(Tf, "UseCredentials", "true", "Username", "u", "Token", "%Secret%", "All", "false", "Overwrite", "false", "Pretend", "false");
			host.Context.Variables["Secret"] = "p4ss";
			Assert.True(host.Run(Action("GetAction")), host.Log.ToString());
			// The logged command line shows *PASSWORD* in place of the token, while the stub's
			// echo on the next check shows the expanded value reached tf.
			Assert.Contains("Command line: get /login:\"u\",*PASSWORD* . /recursive", host.Log.ToString());
			Assert.Contains("[/login:u,p4ss]", host.Log.ToString());

			// A path name containing "/login:" stops the masking step; the run still succeeds, and
			// only the logged command line is replaced by the error text.
			host = Host(Tf, "usePathNames", "true", "Pathnames", "$/x/login:y", "All", "false", "Overwrite", "false", "Pretend", "false");
			Assert.True(host.Run(Action("GetAction")));
			Assert.Contains("Command line: (An error occured : Could not disguise password)", host.Log.ToString());
		}

		[Fact]
		public void VersionSelectorTakesTheFirstChosenKind()
		{
			// Both the date and changeset kinds are switched on, and the assertion expects the
			// date form, so the first chosen kind wins.
			Host host = Host(Tf, "versionLatest", "false", "versionDate", "true", "Date", "2.5", "versionChangeset", "true", "Changeset", "7",
				"All", "false", "Overwrite", "false", "Pretend", "false");
			Assert.True(host.Run(Action("GetAction")));
			// The expected text is built with ToShortDateString, so it follows whatever culture
			// the test runs under.
			Assert.Contains("/version:D" + new DateTime(1900, 1, 1).ToShortDateString(), host.Log.ToString());

			// An unknown variable in the label makes the run fail; the message shows the selector
			// with its L prefix.
			host = Host(Tf, "versionLatest", "false", "versionLabel", "true", "Label", "%Nope%", "All", "false", "Overwrite", "false", "Pretend", "false");
			Assert.False(host.Run(Action("GetAction")));
			Assert.Contains("Could not expand selector argument : L%Nope%", host.Log.ToString());
		}

		[Fact]
		public void PathNamesSplitOnLinesAndTabsAndRecurseOnlyWhenAsked()
		{
			// Lines split on CR/LF, a leading tab and whitespace-only lines are dropped, and the
			// space inside "a b" survives. No /recursive appears because recursePathNames stays
			// false.
			Host host = Host(Tf, "usePathNames", "true", "Pathnames", "a b\r\n\tc\n \n", "All", "false", "Overwrite", "false", "Pretend", "false");
			Assert.True(host.Run(Action("GetAction")));
			Assert.Contains("tf [get] [a b] [c] [/noprompt]", host.Log.ToString());

			// Input that is only whitespace leaves no path names, which fails the run.
			host = Host(Tf, "usePathNames", "true", "Pathnames", " \n", "All", "false", "Overwrite", "false", "Pretend", "false");
			Assert.False(host.Run(Action("GetAction")));
			Assert.Contains("No pathnames were found.", host.Log.ToString());

			host = Host(Tf, "usePathNames", "true", "Pathnames", "%Nope%", "All", "false", "Overwrite", "false", "Pretend", "false");
			Assert.False(host.Run(Action("GetAction")));
			Assert.Contains("Paths could not be expanded.", host.Log.ToString());
		}

		[Fact]
		public void CheckInWithNothingToCheckInFailsOnlyWhenAsked()
		{
			// Writes a shell script named tf.exe that prints the no-changes message and exits with
			// 1. Marking it executable through chmod requires a Unix-like system.
			string script = Path.Combine(global::Net48.Tests.Host.TempFolder(), "tf.exe");
			File.WriteAllText(script, "#!/bin/sh\necho 'There are no remaining changes to check in.'\nexit 1\n");
			System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
			// The same script and exit code pass or fail the check-in depending only on
			// failIfNoFilesToCheckIn.
			Host host = Host(script, "Override", "false", "usePathnames", "false", "failIfNoFilesToCheckIn", "false");
			Assert.True(host.Run(Action("CheckInAction")));
			host = Host(script, "Override", "false", "usePathnames", "false", "failIfNoFilesToCheckIn", "true");
			Assert.False(host.Run(Action("CheckInAction")));
			Assert.Contains("Failed!", host.Log.ToString());
		}
	}
}
