/*
 * Builds the Add command: the required expanded paths, a /lock mode, /noprompt and recursion, in
 * that order, all through BaseAction helpers.
 */
using Interop.FB40CustomActionInterfaces;

namespace FBTFSourceControl
{
	internal class AddAction : BaseAction
	{
		protected override string GetCommand()
		{
			return "Add";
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
