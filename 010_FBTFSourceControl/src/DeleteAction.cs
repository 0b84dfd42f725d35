/*
 * Builds the delete command with a /lock mode, recursion and the required expanded paths, in that
 * order, via BaseAction helpers.
 */
using Interop.FB40CustomActionInterfaces;

namespace FBTFSourceControl
{
	internal class DeleteAction : BaseAction
	{
		protected override string GetCommand()
		{
			return "delete";
		}

		protected override void GetCommandArguments(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			AddLockingType(Context, CommandLine);
			AddRecursion(Context, CommandLine);
			AddDefinitePathNames(Context, CommandLine);
		}
	}
}
