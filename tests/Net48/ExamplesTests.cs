/*
 * Runs each example custom action through Host, which fills the property store from name/value
 * pairs and captures the log, then checks the boolean result and the logged text. The folder tests
 * build a new temporary tree with a.txt at the top and b.txt in a sub folder, so recursion shows
 * up in the listing.
 */
using System.IO;
using FBCSharpExamples;
using RentaRel.CustomActionApi.Examples.CSharp;
using Xunit;

namespace Net48.Tests
{
	public class ExamplesTests
	{
		[Fact]
		public void SimpleActionLogsInAndFiresOnLogin()
		{
			// The user ID %Who% expands from the context variable to alice, and password 1234 is
			// accepted; with 999 the login is refused and a message is logged.
			Host host = new Host("UserID", "%Who%", "Password", "1234");
			host.Context.Variables["Who"] = "alice";
			Assert.True(host.Run(new FBSimpleCSharpAction()));
			Assert.Contains("Event OnLogin(UserID=alice)", host.Log.ToString());

			host = new Host("UserID", "alice", "Password", "999");
			Assert.False(host.Run(new FBSimpleCSharpAction()));
			Assert.Contains("Invalid User ID or Password", host.Log.ToString());
		}

		[Fact]
		public void LoginActionValidatesUserId()
		{
			Host host = new Host("UserID", "Admin", "Password", "1234");
			Assert.False(host.Run(new LoginAction()));
			// The message shows that the check refuses Admin however it is capitalised.
			Assert.Contains("Validation error: UserID: User ID cannot be 'admin'", host.Log.ToString());

			host = new Host("UserID", "", "Password", "1234");
			Assert.False(host.Run(new FBSimpleCSharpAction()));
			Assert.Contains("UserID cannot be blank!", host.Log.ToString());
		}

		[Fact]
		public void ExecuteActionListsFilesThroughCmd()
		{
			string folder = Host.TempFolder();
			Directory.CreateDirectory(Path.Combine(folder, "sub"));
			File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
			File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "b");
			Host host = new Host("StartDir", folder, "FileSpec", "*.txt", "Recurse", "true");
			// With Recurse on, b.txt from the sub folder appears in the listing; a file spec that
			// matches nothing makes the action fail.
			Assert.True(host.Run(new FBExecuteCSharpAction()));
			Assert.Contains("b.txt", host.Log.ToString());

			host = new Host("StartDir", folder, "FileSpec", "*.doc", "Recurse", "false");
			Assert.False(host.Run(new FBExecuteCSharpAction()));
			Assert.Contains("Failed!", host.Log.ToString());
		}

		[Fact]
		public void DirActionListsOnlyTheStartFolderWithoutRecurse()
		{
			string folder = Host.TempFolder();
			Directory.CreateDirectory(Path.Combine(folder, "sub"));
			File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
			File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "b");
			Host host = new Host("StartDir", folder, "FileSpec", "*.txt", "Recurse", "false");
			Assert.True(host.Run(new DirAction()));
			Assert.Contains("a.txt", host.Log.ToString());
			Assert.DoesNotContain("b.txt", host.Log.ToString());
		}

		[Fact]
		public void WhoAmIStoresTheUserOnlyForThePlainRun()
		{
			Host host = new Host("ShowAllDetails", "false", "ShowUserDetails", "false", "Variable", "Me");
			Assert.True(host.Run(new WhoAmIAction()));
			// The stored user name is expected to contain a backslash; when user details are
			// shown, the output is logged instead and the variable is left unset.
			Assert.Contains("\\", host.Context.Variables["Me"]);

			host = new Host("ShowAllDetails", "false", "ShowUserDetails", "true", "Variable", "Me");
			Assert.True(host.Run(new WhoAmIAction()));
			Assert.Contains("USER INFORMATION", host.Log.ToString());
			Assert.False(host.Context.Variables.ContainsKey("Me"));
		}

		[Fact]
		public void ProcessIteratorPutsEachIdIntoTheVariable()
		{
			string self = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
			Host host = new Host("MachineName", "", "ProcessName", self, "IteratorVariable", "Pid");
			Assert.True(host.Run(new ProcessIteratorAction()));
			// The current process's own ID must be among the values put into Pid.
			Assert.Contains("Variable Pid = " + System.Diagnostics.Process.GetCurrentProcess().Id, host.Log.ToString());
			// Mono reads each name only when asked, so a process that exits meanwhile throws; read again.
			object[] names;
			// Retries on InvalidOperationException while fewer than five tries have been made; the
			// exception filter stops matching on the fifth try, so that failure propagates.
			for (int tries = 1; ; tries++)
				try { names = new ProcessIteratorAction().GetProcessNames(""); break; }
				catch (System.InvalidOperationException) when (tries < 5) { }
			Assert.Contains(self, names);
		}
	}
}
