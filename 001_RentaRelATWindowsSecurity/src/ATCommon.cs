/*
 * Applies NTFS access rules for one account to files and folders, driven by rule strings held in a
 * custom-action context. Rule strings are sorted into allow and deny lists by prefix, each list is
 * OR-ed into one FileSystemRights mask, and at most one allow and one deny rule are added after
 * optional removal of existing rules. Folders get inheritance and propagation flags chosen from an
 * apply-to index. The recursive entry point applies the same rules to the folder, its files and
 * its subfolders, skipping any item whose access throws.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.ATWindowsSecurity {
	public class ATCommon {
		/// <summary>
		/// Reads the named property as a string and returns whatever the context's ExpandExpression
		/// makes of it, called with true.
		/// </summary>
		public static String ExpandProperty(ICustomActionExecuteContext Context, String PropertyName) {
			IPropertyStore PropertiesObj = Context.Properties;
			String PropertyValue = PropertiesObj.get_PropertyAsString(PropertyName);
            return Context.ExpandExpression(PropertyValue, true);
		}
		
		/// <summary>
		/// Spaces are stripped so "Read And Execute" parses as ReadAndExecute; "Read" plus "Write"
		/// gives Read|Write. An empty list yields a zero mask, which callers treat as "add no
		/// rule". An unknown name makes Enum.Parse throw, which aborts the caller before anything
		/// is written.
		/// </summary>
		internal static FileSystemRights CreateAccessMask(ArrayList Rules) {
			FileSystemRights AccessMask = new FileSystemRights();
			String MyRule;
            foreach (object RuleObj in Rules) {
                MyRule = ((String)RuleObj).Replace(" ", string.Empty);
                AccessMask |= (FileSystemRights)Enum.Parse(typeof(FileSystemRights), MyRule);
            }
			return(AccessMask);
		}
		
		/// <summary>
		/// Rules are read as NTAccount identities, explicit ones always and inherited ones only
		/// when asked; RemoveAccessRuleAll then drops every entry sharing each rule's identity and
		/// allow/deny type.
		/// </summary>
		internal static void RemoveAllExistingRules(FileSystemSecurity SecurityObj, Boolean includeInheritedPermisions) {
            AuthorizationRuleCollection authorizationRuleCollection = SecurityObj.GetAccessRules(true, includeInheritedPermisions, typeof(NTAccount));
			foreach (AuthorizationRule Rule in authorizationRuleCollection) {
				SecurityObj.RemoveAccessRuleAll(Rule as FileSystemAccessRule);
			}
		}

		/// <summary>
		/// A rule string is split at its first ':'; anything starting with "Allow", in any case,
		/// goes to the allow list and every other non-empty string to the deny list. "Allow:Read"
		/// adds "Read", "Deny:Write" adds "Write". Without a ':', IndexOf gives -1, so the whole
		/// string is kept, and "Read" alone lands in the deny list.
		/// </summary>
		internal static void ApplyFileAccessRules(FileInfo FileInfoObject, NTAccount identity, IStringsObject Rules, Boolean RemoveExisting, Boolean RemoveAllExisting, Boolean removeAllExistingIncludingInherited) {
            FileSecurity fileSecurity = FileInfoObject.GetAccessControl();

			ArrayList AllowRules = new ArrayList();
			ArrayList DenyRules = new ArrayList();

			String MyRule;

			for(int i=0;i<Rules.Count;i++) {
				MyRule = Rules.get_Strings(i);
				if (!string.IsNullOrEmpty(MyRule)) {
					if (MyRule.StartsWith("Allow", StringComparison.OrdinalIgnoreCase)) { AllowRules.Add(MyRule.Substring(MyRule.IndexOf(':')+1)); }
					else { DenyRules.Add(MyRule.Substring(MyRule.IndexOf(':')+1)); }
				}
			}
			
			// Removal runs before the new rules are built, so the rules added below are never
			// removed by these calls.
			if(RemoveExisting) {fileSecurity.PurgeAccessRules(identity);}
			if(RemoveAllExisting) {RemoveAllExistingRules(fileSecurity, false);}
			if(removeAllExistingIncludingInherited) {RemoveAllExistingRules(fileSecurity, true);}

			FileSystemRights AllowAccessMask = CreateAccessMask(AllowRules);
			FileSystemRights DenyAccessMask = CreateAccessMask(DenyRules);

			// A file has no children, so its rules carry no inheritance or propagation flags.
			if(AllowAccessMask > 0) {
                fileSecurity.AddAccessRule(fileSecurity.AccessRuleFactory(identity, (int)AllowAccessMask, false, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow) as FileSystemAccessRule);
			}

			if(DenyAccessMask > 0) {
                fileSecurity.AddAccessRule(fileSecurity.AccessRuleFactory(identity, (int)DenyAccessMask, false, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Deny) as FileSystemAccessRule);
			}
            
            // Nothing changes on disk until the edited security object is written back here.
            FileInfoObject.SetAccessControl(fileSecurity);
		}

		internal static void ApplyDirectoryAccessRules(DirectoryInfo folderInfo, NTAccount identity, IStringsObject Rules, Boolean removeExisting, Boolean removeAllExisting, Boolean removeAllExistingIncludingInherited, Int32 ApplyTo) {
            DirectorySecurity folderSecurity = folderInfo.GetAccessControl();
			
			ArrayList AllowRules = new ArrayList();
			ArrayList DenyRules = new ArrayList();
			String MyRule;
			
			for(int i=0;i<Rules.Count;i++) {
				MyRule = Rules.get_Strings(i);
				if (!string.IsNullOrEmpty(MyRule)) {
					if (MyRule.StartsWith("Allow", StringComparison.OrdinalIgnoreCase)) { AllowRules.Add(MyRule.Substring(MyRule.IndexOf(':')+1)); }
					else { DenyRules.Add(MyRule.Substring(MyRule.IndexOf(':')+1)); }
				}
			}
			
			if(removeExisting) {folderSecurity.PurgeAccessRules(identity);}
			if(removeAllExisting) {RemoveAllExistingRules(folderSecurity, false);}
			if(removeAllExistingIncludingInherited) {RemoveAllExistingRules(folderSecurity, true);}

			FileSystemRights AllowAccessMask = CreateAccessMask(AllowRules);
			FileSystemRights DenyAccessMask = CreateAccessMask(DenyRules);

			InheritanceFlags inheritanceFlag;
			PropagationFlags propagationFlag;
			
			// ApplyTo is cast straight to the enum; a value matching no case keeps None/None, the
			// same as DirectoryOnly.
			GetRelationshipFlags((ApplyToItemIndex)ApplyTo, out inheritanceFlag, out propagationFlag);

			if(AllowAccessMask > 0) {
                folderSecurity.AddAccessRule(folderSecurity.AccessRuleFactory(identity, (int)AllowAccessMask, false, inheritanceFlag, propagationFlag, AccessControlType.Allow) as FileSystemAccessRule);
			}

			if(DenyAccessMask > 0) {
                folderSecurity.AddAccessRule(folderSecurity.AccessRuleFactory(identity, (int)DenyAccessMask, false, inheritanceFlag, propagationFlag, AccessControlType.Deny) as FileSystemAccessRule);
			}
            
            folderInfo.SetAccessControl(folderSecurity);
		}
		
		/// <summary>
		/// InheritOnly cases put the rule on children through inheritance but not on the folder
		/// itself; ContainerInherit reaches subfolders and ObjectInherit reaches files.
		/// </summary>
		private static void GetRelationshipFlags(ApplyToItemIndex index, out InheritanceFlags inheritanceFlag, out PropagationFlags propagationFlag) {
			inheritanceFlag = InheritanceFlags.None;
			propagationFlag = PropagationFlags.None;
			switch(index)
			{
				case ApplyToItemIndex.DirectoryOnly:
					// With no inheritance flags the rule applies to this folder alone; a folder's
					// ACL refuses propagation flags without them.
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
		
		/// <summary>
		/// The folder's own rules are applied first and outside any try, so a failure on the top
		/// folder reaches the caller, while failures on nested folders are swallowed by the
		/// parent's catch. Each file gets the rules with no inheritance flags whatever ApplyTo
		/// says, and each subfolder gets the same ApplyTo again.
		/// </summary>
		public static void ApplyDirectoryAccessRulesRecursively(DirectoryInfo folder, NTAccount identity, IStringsObject Rules, Boolean removeExisting, Boolean removeAllExisting, Boolean removeAllExistingIncludingInherited, Int32 ApplyTo) {
			ApplyDirectoryAccessRules(folder, identity, Rules, removeExisting, removeAllExisting, removeAllExistingIncludingInherited, ApplyTo);
			try {
                FileInfo[] childFileInfos = folder.GetFiles();
				foreach(FileInfo info in childFileInfos) {
					try {
						ApplyFileAccessRules(info,identity,Rules,removeExisting, removeAllExisting, removeAllExistingIncludingInherited);
					}
					catch{
						// Most likely permission denied. Just ignore.
					}
				}

                // If GetFiles throws, the outer catch also skips every subfolder of this folder.
                DirectoryInfo[] childFolderInfos = folder.GetDirectories();
				foreach(DirectoryInfo childInfo in childFolderInfos) {
					try {
						ApplyDirectoryAccessRulesRecursively(childInfo,identity,Rules,removeExisting, removeAllExisting, removeAllExistingIncludingInherited, ApplyTo);
					}
					catch {
						// Most likely permission denied. Just ignore.
					}
				}
			}
			catch {
				// most likely can't access folder. ignore
			}
		}
	}
}
