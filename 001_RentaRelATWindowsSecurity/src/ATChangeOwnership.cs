/*
 * Sets a new owner on one file or folder, chosen by the IsFile property. OnExecute expands Path
 * and User and passes them to SetOwnership. SetOwnership checks that the path exists as the chosen
 * kind, reads the security descriptor, changes only its owner and writes it back. Each exception
 * type maps to its own error message, and all of them give false.
 */
using System;
using RentaRel.CustomActionApi.Interop;
using System.Security.AccessControl;
using System.IO;
using System.Security.Principal;

namespace RentaRel.ATWindowsSecurity
{
	public class ATChangeOwnership : ATBasePermissionAction
	{
		public override bool OnExecute(ICustomActionExecuteContext Context)
		{
			base.OnExecute(Context);

			string Path = ExpandProperty(Context, "Path");
			string User = ExpandProperty(Context, "User");
			bool IsFile = Context.Properties.get_PropertyAsBoolean("IsFile");
			
			try
			{
				NTAccount account = new NTAccount(User);
				SetOwnership(IsFile, Path, account);
			}
			catch (FileNotFoundException)
			{
				Context.SendLogMessage("The file '" + Path + "' can not be found", StatusType.Error);
				return false;
			}
			catch (DirectoryNotFoundException)
			{
				Context.SendLogMessage("The directory '" + Path + "' can not be found", StatusType.Error);
				return false;
			}
			catch (IdentityNotMappedException)
			{
				Context.SendLogMessage("The user '" + User + "' can not be found", StatusType.Error);
				return false;
			}
			catch (Exception e)
			{
				Context.SendLogMessage("An error occured while changing the owner: " + e.Message, StatusType.Error);
				return false;
			}
			Context.SendLogMessage("Successfully changed the owner to " + User, StatusType.Information);
			return true;
		}

		public override bool OnValidate(ICustomActionValidateContext Context)
		{
			bool isValid = true;
			
			if (string.IsNullOrEmpty(Context.Properties.get_PropertyAsString("Path")))
			{
				Context.SendValidationErrorMessage("Path", "A path must be specified");
				isValid = false;
			}
			if (string.IsNullOrEmpty(Context.Properties.get_PropertyAsString("User")))
			{
				Context.SendValidationErrorMessage("User", "A new owner must be specified");
				isValid = false;
			}
			
			return isValid;
		}
		
		private void SetOwnership(bool IsFile, string FilePath, NTAccount Account)
		{
			   FileInfo fileInfo;
				FileSecurity fileSecurity;
			   // With IsFile true, a folder path fails File.Exists and is reported as a missing
			   // file. The reverse holds when IsFile is false.
			   if (IsFile)
			   {
						if (!File.Exists(FilePath))
								throw new FileNotFoundException();
								
						fileInfo = new FileInfo(FilePath);
						fileSecurity = fileInfo.GetAccessControl();
						// Windows may refuse an owner other than the caller unless the process
						// holds the needed privilege. That failure reaches the general catch in
						// OnExecute.
						fileSecurity.SetOwner(Account);
						fileInfo.SetAccessControl(fileSecurity);
						return;
				}
			   
				if (!Directory.Exists(FilePath))
						throw new DirectoryNotFoundException();
					
				DirectoryInfo directory = new DirectoryInfo(FilePath);
				DirectorySecurity ds = directory.GetAccessControl();
				ds.SetOwner(Account);
				directory.SetAccessControl(ds);
		}
	}
}
