/*
 * Builds the checkin command and treats a check-in with nothing to commit as success unless
 * failIfNoFilesToCheckIn is set. Both output streams are scanned for the no-changes message, which
 * sets a per-instance flag; BeforeExecute clears the flag and OnInterpretResult reads it after the
 * run.
 */
using Interop.FB40CustomActionInterfaces;

namespace FBTFSourceControl
{
	using System;

	internal class CheckInAction : BaseAction
	{
		/// <summary>
		/// Set once the no-changes text appears on either stream, and stays true for the rest of
		/// that run.
		/// </summary>
		private bool bNoFilesToCheckIn = false;

		protected override string GetCommand()
		{
			return "checkin";
		}
	
		public override void OnStdOut(IFBCustomActionExecuteContext Context, string Data)
		{
			bNoFilesToCheckIn = bNoFilesToCheckIn || Data.IndexOf("There are no remaining changes to check in.") > -1;
			base.OnStdOut(Context, Data);
		}

		public override void OnStdErr(IFBCustomActionExecuteContext Context, string Data)
		{
			bNoFilesToCheckIn = bNoFilesToCheckIn || Data.IndexOf("There are no remaining changes to check in.") > -1;
			base.OnStdErr(Context, Data);
		}

		/// <summary>
		/// Example: if the no-changes message was seen and failIfNoFilesToCheckIn is off, a
		/// non-zero exit still counts as success; otherwise the exit code decides.
		/// </summary>
		public override bool OnInterpretResult(IFBCustomActionExecuteContext Context, int iRes)
		{
			IFBPropertyStore properties = Context.Properties;
			if (bNoFilesToCheckIn && !properties.get_PropertyAsBoolean("failIfNoFilesToCheckIn"))
			{
				return true;
			}
			return base.OnInterpretResult(Context, iRes);
		}

		public override bool BeforeExecute(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine, ref bool RedirectStdOut, ref bool RedirectStdErr, ref bool LiveCapture, ref bool HideWindow, ref bool WaitForCompletion)
		{
			// Cleared before each run so that a message from an earlier execution on the same
			// instance cannot mark this one as empty.
			bNoFilesToCheckIn = false;
			return base.BeforeExecute(Context, CommandLine, ref RedirectStdOut, ref RedirectStdErr, ref LiveCapture, ref HideWindow, ref WaitForCompletion);
		}

		protected override void GetCommandArguments(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			IFBPropertyStore properties = Context.Properties;
			AddComment(Context, CommandLine);
			CommandLine.AddArgument("/noprompt", null, qtNone);
			if (properties.get_PropertyAsBoolean("Override"))
			{
				string overrideTxt = properties.get_PropertyAsString("OverrideReason");
				// Line breaks in the override reason become spaces to keep it one argument.
				overrideTxt = overrideTxt.Replace("\r\n", " ").Replace('\n',' ');
				CommandLine.AddArgument("/override", overrideTxt, qtDouble);
			}	
			if (properties.get_PropertyAsBoolean("usePathnames")) {
				AddDefinitePathNames(Context, CommandLine);
			}
			AddRecursion(Context, CommandLine);
		}
	}
}
