/*
 * Changes one account's access rules on a folder and sets how far those rules reach into its
 * contents. OnExecute reads the same settings as the file action, plus an apply-to index and a
 * flag to replace permissions on children. If that flag is set, it first strips explicit rules
 * from everything below the folder through RecursiveClean. It then edits the folder's descriptor:
 * purges rules, adds allow and deny entries whose flags come from GetRelationshipFlags, and writes
 * it back. Errors in the main path are logged and give false. RecursiveClean logs its own failures
 * as warnings and carries on.
 */
using System;
using RentaRel.CustomActionApi.Interop;
using System.Security.AccessControl;
using System.IO;
using System.Security.Principal;

namespace RentaRel.ATWindowsSecurity
{
	/// <summary>
	/// These are the integers stored in ApplyPermissionsTo, cast directly. A value outside 0–6
	/// matches no case in GetRelationshipFlags and gets the folder-only flags.
	/// </summary>
	public enum ApplyToItemIndex
	{
		DirectoryOnly = 0,
		DirectorySubdirectories = 1,
		DirectoryFiles = 2,
		DirectorySubdirectoriesFiles = 3,
		SubdirectoriesOnly = 4,
		SubdirectoriesFiles = 5,
		Files = 6
	}

	public class ATChangeFolderPermissions : ATBasePermissionAction
	{
		public override bool OnExecute(ICustomActionExecuteContext Context)
		{
			base.OnExecute(Context);
			
			string Path = ExpandProperty(Context, "Path");
			string User = ExpandProperty(Context, "User");
			
			IStringsObject Rules = Context.Properties.get_PropertyAsStrings("Rules");
			int applyToItemIndex = Context.Properties.get_PropertyAsInteger("ApplyPermissionsTo");
			bool RemoveExisting = Context.Properties.get_PropertyAsBoolean("RemoveExistingRules");
			bool RemoveAllExisting = Context.Properties.get_PropertyAsBoolean("RemoveAllExistingRules");
			bool RemoveAllExistingIncludingInherited = Context.Properties.get_PropertyAsBoolean("RemoveAllExistingIncludingInheritedRules");
			bool ReplaceSubdirectoryPermissions = Context.Properties.get_PropertyAsBoolean("ReplacePermissionsOnAllChildObjects");

			try
			{
				if (!Directory.Exists(Path))
					throw new DirectoryNotFoundException();
					
				DirectoryInfo directory = new DirectoryInfo(Path);
				NTAccount account = new NTAccount(User);
				
				if(ReplaceSubdirectoryPermissions)
				{
					// Replacing children overrides the chosen index, so the new rule reaches the
					// folder, subfolders and files, and the cleaned children pick it up by
					// inheritance.
					applyToItemIndex = (int)ApplyToItemIndex.DirectorySubdirectoriesFiles;
					// Cleans everything below the folder, so the children keep only what they
					// inherit; the folder's own rules stay.
					RecursiveClean(directory);
				}
				
				DirectorySecurity ds = directory.GetAccessControl();
				
				if(RemoveExisting)
					ds.PurgeAccessRules(account);
				// The two remove-all flags lead to a single call. If both are set, the variant
				// that includes inherited rules wins.
				if(RemoveAllExisting || RemoveAllExistingIncludingInherited)
					RemoveAllExistingRules(ds, RemoveAllExistingIncludingInherited);

				FileSystemRights allow, deny;
				GetAccessMasks(Rules, out allow, out deny);
				InheritanceFlags inheritanceFlag;
				PropagationFlags propagationFlag;
				// Example: index 5 gives ContainerInherit|ObjectInherit with InheritOnly, so the
				// entry applies to every subfolder and file below but not to the folder itself.
				GetRelationshipFlags((ApplyToItemIndex)applyToItemIndex, out inheritanceFlag, out propagationFlag);
				if(allow > 0)
					ds.AddAccessRule(ds.AccessRuleFactory(account, (int)allow,false,inheritanceFlag,propagationFlag,AccessControlType.Allow) as FileSystemAccessRule);
				if (deny > 0)
					ds.AddAccessRule(ds.AccessRuleFactory(account, (int)deny, false, inheritanceFlag, propagationFlag, AccessControlType.Deny) as FileSystemAccessRule);

				directory.SetAccessControl(ds);
			}
			catch (DirectoryNotFoundException)
			{
				Context.SendLogMessage("The directory '" + Path + "' does not exist", StatusType.Error);
				return false;
			}
			catch (IdentityNotMappedException)
			{
				Context.SendLogMessage("The user or group '" + User + "' could not be found", StatusType.Error);
				return false;
			}
			catch (Exception e)
			{
				Context.SendLogMessage("An error occured while applying permissions: " + e.Message, StatusType.Error);
				return false;
			}
			Context.SendLogMessage("Successfully updated permissions", StatusType.Information);
			return true;
		}
		public override bool OnValidate(ICustomActionValidateContext Context)
		{
			bool isValid = true;
			
			if (string.IsNullOrEmpty(Context.Properties.get_PropertyAsString("Path")))
			{
				Context.SendValidationErrorMessage("Path", "The path to the folder must be specified");
				isValid = false;
			}
			if (string.IsNullOrEmpty(Context.Properties.get_PropertyAsString("User")))
			{
				Context.SendValidationErrorMessage("User", "A user to change the permissions for must be specified");
				isValid = false;
			}
			
			return isValid;
		}
		
		/// <summary>
		/// ContainerInherit carries a rule to subfolders and ObjectInherit carries it to files.
		/// InheritOnly, used by indexes 4 to 6, keeps the rule off the folder itself.
		/// </summary>
		private void GetRelationshipFlags(ApplyToItemIndex index, out InheritanceFlags inheritanceFlag, out PropagationFlags propagationFlag)
		{
			inheritanceFlag = InheritanceFlags.None;
			propagationFlag = PropagationFlags.None;

			switch (index)
			{
				case ApplyToItemIndex.DirectoryOnly:
					// No inheritance flags keep the rule on this folder only; a folder's ACL refuses
					// propagation flags without them.
					propagationFlag = PropagationFlags.None;
					break;
				case ApplyToItemIndex.DirectorySubdirectories:
					inheritanceFlag = InheritanceFlags.ContainerInherit;
					break;
				case ApplyToItemIndex.DirectoryFiles:
					inheritanceFlag = InheritanceFlags.ObjectInherit;
					break;
				case ApplyToItemIndex.DirectorySubdirectoriesFiles:
					inheritanceFlag = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
					break;
				case ApplyToItemIndex.SubdirectoriesOnly:
					propagationFlag = PropagationFlags.InheritOnly;
					inheritanceFlag = InheritanceFlags.ContainerInherit;
					break;
				case ApplyToItemIndex.SubdirectoriesFiles:
					propagationFlag = PropagationFlags.InheritOnly;
					inheritanceFlag = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
					break;
				case ApplyToItemIndex.Files:
					propagationFlag = PropagationFlags.InheritOnly;
					inheritanceFlag = InheritanceFlags.ObjectInherit;
					break;
			}
		}
		
		public void RecursiveClean(DirectoryInfo parent)
		{
			// Children are handled before their parent, and the parent itself is left as it is; a
			// subfolder that fails is logged as a warning and the walk continues.
			foreach (DirectoryInfo info in parent.GetDirectories())
			{
				try
				{
					// If listing this subfolder's contents throws, the catch below also skips
					// cleaning the subfolder itself.
					RecursiveClean(info);
					DirectorySecurity directorySecurity = info.GetAccessControl(AccessControlSections.All);

					// Only explicit rules go; the rules the child inherits stay.
					RemoveAllExistingRules(directorySecurity, false);
					// Turning inheritance back on lets the child take the folder's new rule once
					// the folder's descriptor is written.
					directorySecurity.SetAccessRuleProtection(false, false);
					info.SetAccessControl(directorySecurity);
				}
				catch
				{
					// Catches every exception type, so one locked or denied item never stops the
					// walk.
					SendLogMessage(StatusType.Warning, "Could not replace permissions on {0}.", info.FullName);
				}
			}
			
			foreach (FileInfo info in parent.GetFiles())
			{
				try
				{
					FileSecurity fileSecurity = info.GetAccessControl(AccessControlSections.All);

					RemoveAllExistingRules(fileSecurity, false);
					fileSecurity.SetAccessRuleProtection(false, false);
					info.SetAccessControl(fileSecurity);
				}
				catch
				{
					SendLogMessage(StatusType.Warning, "Could not replace permissions on {0}.",info.FullName);
				}
			}
		}
	}
}
