/*
 * Changes the access rules that one account holds on a single file. OnExecute expands Path and
 * User, reads the rule strings and three removal flags, and checks that the file exists. It then
 * passes everything to ApplyFileAccessRules, which edits the file's security descriptor and writes
 * it back with one SetAccessControl call. Each failure is logged as an error and gives false.
 * OnValidate checks only that Path and User are not empty.
 */
using System;
using RentaRel.CustomActionApi.Interop;
using System.Security.AccessControl;
using System.IO;
using System.Security.Principal;

namespace RentaRel.ATWindowsSecurity
{
	public class ATChangeFilePermissions : ATBasePermissionAction
	{
		public override bool OnExecute(ICustomActionExecuteContext Context)
		{
			// Must run first so that the base class can log through the stored context.
			base.OnExecute(Context);
		
			string Path = ExpandProperty(Context, "Path");
			string User = ExpandProperty(Context, "User");
			IStringsObject Rules = Context.Properties.get_PropertyAsStrings("Rules");
			bool RemoveExisting = Context.Properties.get_PropertyAsBoolean("RemoveExistingRules");
			bool RemoveAllExisting = Context.Properties.get_PropertyAsBoolean("RemoveAllExistingRules");
			bool RemoveAllExistingIncludingInherited = Context.Properties.get_PropertyAsBoolean("RemoveAllExistingIncludingInheritedRules");

			try
			{
				// Throwing here sends a missing file to the handler that gives a message naming
				// the path.
				if (!File.Exists(Path))
					throw new FileNotFoundException();
				
				FileInfo file = new FileInfo(Path);
				// Creating the account does not look up the name. If a later lookup fails, the
				// IdentityNotMappedException handler reports the user.
				NTAccount account = new NTAccount(User);
				
				ApplyFileAccessRules(file, account, Rules, RemoveExisting, RemoveAllExisting, RemoveAllExistingIncludingInherited);

			}
			catch (FileNotFoundException)
			{
				Context.SendLogMessage("The file '" + Path + "' does not exist", StatusType.Error);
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
		
		public void ApplyFileAccessRules(FileInfo FileInfoObject, NTAccount identity, IStringsObject Rules, bool RemoveExisting, bool RemoveAllExisting, bool removeAllExistingIncludingInherited)
		{
			FileSecurity fi = FileInfoObject.GetAccessControl();
			
			// Removals run before the new rules are added, so they never delete what this call
			// adds. RemoveExisting drops only this account's explicit rules. The other two flags
			// drop the rules of every account, and the last also drops inherited ones.
			if(RemoveExisting)
				fi.PurgeAccessRules(identity);
			if(RemoveAllExisting)
				RemoveAllExistingRules(fi,false);
			if(removeAllExistingIncludingInherited)
				RemoveAllExistingRules(fi,true);
		
			FileSystemRights allow, deny;
			GetAccessMasks(Rules, out allow, out deny);
			// A zero mask adds no entry, so empty rule lists leave only the removals. A file has
			// no children, so it takes no inheritance or propagation flags.
			if(allow > 0)
				fi.AddAccessRule(fi.AccessRuleFactory(identity, (int)allow, false, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow) as FileSystemAccessRule);
			if (deny > 0)
				fi.AddAccessRule(fi.AccessRuleFactory(identity, (int)deny, false, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Deny) as FileSystemAccessRule);

			// Nothing reaches the file before this call, so an exception earlier leaves it
			// unchanged.
			FileInfoObject.SetAccessControl(fi);
		}
	}
}
