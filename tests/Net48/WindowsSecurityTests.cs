/*
 * Runs the file permission, folder permission and ownership actions through a test host, checking
 * validation of empty inputs, the distinct messages each one logs for a missing path, and the
 * error reached on an existing folder. A small subclass reaches the inherited rule parser to check
 * how rule text becomes allow and deny masks.
 */
using System.IO;
using System.Security.AccessControl;
using HostStandIn;
using RentaRel.ATWindowsSecurity;
using RentaRel.CustomActionApi.Interop;
using Xunit;

namespace Net48.Tests
{
	public class WindowsSecurityTests
	{
		private static Host Action(string path, string user)
		{
			// Every action gets the same property set with one allow rule and all removal and
			// child-replacement options off, so only Path and User vary.
			return new Host("Path", path, "User", user, "Rules", "Allow:Read And Execute", "ApplyPermissionsTo", "0", "IsFile", "true",
				"RemoveExistingRules", "false", "RemoveAllExistingRules", "false", "RemoveAllExistingIncludingInheritedRules", "false",
				"ReplacePermissionsOnAllChildObjects", "false");
		}

		[Fact]
		public void EmptyPathAndUserAreBothValidationErrors()
		{
			// A fresh host is built for each action so one action's log never satisfies another's
			// assertions.
			foreach (ICustomAction action in new ICustomAction[] { new ATChangeFilePermissions(), new ATChangeFolderPermissions(), new ATChangeOwnership() })
			{
				Host host = Action("", "");
				Assert.False(host.Run(action));
				Assert.Contains("Validation error: Path:", host.Log.ToString());
				Assert.Contains("Validation error: User:", host.Log.ToString());
			}
		}

		[Fact]
		public void MissingItemsAreReportedByTheirOwnMessage()
		{
			// A path that is not created in a new temp folder; the three assertions show that each
			// action words its missing-item message differently.
			string missing = Path.Combine(Host.TempFolder(), "missing");
			Host host = Action(missing, "root");
			Assert.False(host.Run(new ATChangeFilePermissions()));
			Assert.Contains("The file '" + missing + "' does not exist", host.Log.ToString());
			host = Action(missing, "root");
			Assert.False(host.Run(new ATChangeFolderPermissions()));
			Assert.Contains("The directory '" + missing + "' does not exist", host.Log.ToString());
			host = Action(missing, "root");
			Assert.False(host.Run(new ATChangeOwnership()));
			Assert.Contains("The file '" + missing + "' can not be found", host.Log.ToString());
		}

		[Fact]
		public void ExistingFolderReachesTheActionsOwnError()
		{
			// The temp folder exists, so the existence check passes and the failure comes later,
			// from applying permissions for user root.
			Host host = Action(Host.TempFolder(), "root");
			Assert.False(host.Run(new ATChangeFolderPermissions()));
			Assert.Contains("An error occured while applying permissions: ", host.Log.ToString());
		}

		/// <summary>
		/// A subclass is used only to call the inherited GetAccessMasks with a StringsObject built
		/// from rule text.
		/// </summary>
		private class Masks : ATChangeFilePermissions
		{
			public void Get(string rules, out FileSystemRights allow, out FileSystemRights deny)
			{
				GetAccessMasks(new StringsObject(rules), out allow, out deny);
			}
		}

		[Fact]
		public void RulesSplitIntoAllowAndDenyMasks()
		{
			FileSystemRights allow, deny;
			// The lower-case "allow" still counts as allow, and the blank line is skipped. Since
			// "Other:Read" lands in the deny mask, any prefix other than allow is treated as deny.
			new Masks().Get("allow:Read And Execute\nAllow:Write\n\nDeny:Delete\nOther:Read", out allow, out deny);
			Assert.Equal(FileSystemRights.ReadAndExecute | FileSystemRights.Write, allow);
			Assert.Equal(FileSystemRights.Delete | FileSystemRights.Read, deny);
			new Masks().Get("", out allow, out deny);
			Assert.Equal((FileSystemRights)0, allow);
			// A right name that is not a FileSystemRights member throws ArgumentException rather
			// than being skipped.
			Assert.Throws<System.ArgumentException>(() => new Masks().Get("Allow:Fly", out allow, out deny));
		}
	}
}
