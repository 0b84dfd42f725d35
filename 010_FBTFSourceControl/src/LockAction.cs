/*
 * Builds the lock command: the required expanded paths, a /lock mode, /noprompt and recursion, in
 * that order, via BaseAction helpers.
 */
using Interop.FB40CustomActionInterfaces;

namespace FBTFSourceControl
{
	internal class LockAction : BaseAction
	{
		protected override string GetCommand()
		{
			return "lock";
		}

		protected override void GetCommandArguments(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			AddDefinitePathNames(Context, CommandLine);
			AddLockingType(Context, CommandLine);
			CommandLine.AddArgument("/noprompt", null, qtNone);
			AddRecursion(Context, CommandLine);
		}
	}
}
