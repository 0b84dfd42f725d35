/*
 * Shared base for custom actions that edit Windows access rules on files and folders. OnExecute
 * stores the execute context so that SendLogMessage can reach it later, and derived actions call
 * it first and then read their settings through ExpandProperty. GetAccessMasks sorts rule strings
 * into allow and deny groups and folds each group into one FileSystemRights mask.
 * RemoveAllExistingRules clears rules from a security object before new ones are added. Abort is
 * not supported.
 */
using System;
using RentaRel.CustomActionApi.Interop;
using System.Security.AccessControl;
using System.Collections;

namespace RentaRel.ATWindowsSecurity
{
	public abstract class ATBasePermissionAction : ICustomAction
	{
		/// <summary>
		/// Null until OnExecute runs; until then SendLogMessage drops every message.
		/// </summary>
		private ICustomActionExecuteContext _context;

		public abstract bool OnValidate(ICustomActionValidateContext Context);

		protected ICustomActionExecuteContext Context
		{
			get { return _context; }
		}
		
		public virtual bool OnExecute(ICustomActionExecuteContext Context)
		{
			_context = Context;
			return true;
		}
		
		public bool SupportsAbort()
		{
			return false;
		}
		public void AbortAction(ICustomActionExecuteContext Context)
		{
			throw new NotSupportedException();
		}

		protected string ExpandProperty(ICustomActionExecuteContext Context, string PropertyName)
		{
			return Context.ExpandExpression(Context.Properties.get_PropertyAsString(PropertyName), true);
		}
		protected void SendLogMessage(StatusType messageType, string messageFormat, params object[] args)
		{
			if (_context != null)
			{
				_context.SendLogMessage(string.Format(messageFormat, args), messageType);
			}
		}

		/// <summary>
		/// Example: "Allow:Read" and "Deny:Write Data" give allow = Read and deny = WriteData. An
		/// empty list gives 0 for both.
		/// </summary>
		protected void GetAccessMasks(IStringsObject value, out FileSystemRights allowRights, out FileSystemRights denyRights)
		{
			ArrayList allowList = new ArrayList();
			ArrayList denyList = new ArrayList();
			
			for(int i = 0; i < value.Count; i++)
			{
				string s = value.get_Strings(i);
				if(!string.IsNullOrEmpty(s))
				{
					// Anything that does not start with "Allow", without regard to case, goes to
					// the deny list, a name shorter than that too. The part after the first ':' is
					// kept, or the whole string if there is no colon.
					if (s.StartsWith("Allow", StringComparison.OrdinalIgnoreCase))
						allowList.Add(s.Substring(s.IndexOf(':') + 1));
					else
						denyList.Add(s.Substring(s.IndexOf(':') + 1));
				}
			}
		
			allowRights = ConvertAccessMask(allowList);
			denyRights = ConvertAccessMask(denyList);
		}
		private FileSystemRights ConvertAccessMask(ArrayList rules)
		{
			FileSystemRights rights = 0;
			foreach (Object o in rules)
			{
				// Removing spaces lets "Full Control" match the enum name FullControl. Enum.Parse
				// here is case-sensitive, and an unknown name throws; the callers' general catch
				// logs that error.
				string s = ((string)o).Replace(" ", String.Empty);
				rights |= (FileSystemRights)Enum.Parse(typeof(FileSystemRights), s);
			}
			return rights;
		}
		
		protected void RemoveAllExistingRules(FileSystemSecurity securityObj, bool includeInheritedPermisions)
		{
			// Explicit rules are always read, and inherited ones only when the flag is set, all
			// with NTAccount identities.
			AuthorizationRuleCollection rules = securityObj.GetAccessRules(true, includeInheritedPermisions, typeof(System.Security.Principal.NTAccount));
			foreach (AuthorizationRule r in rules)
			{
				securityObj.RemoveAccessRule(r as FileSystemAccessRule);
			}
			// Protecting the list without copying inherited entries keeps the removed inherited
			// rules from returning when the descriptor is written.
			if(includeInheritedPermisions)
				securityObj.SetAccessRuleProtection(true, false);
		}
	}
}
