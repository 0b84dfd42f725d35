/*
 * Deletes a shelveset by running the shelve command with /delete, followed by the expanded name,
 * which AddShelveSet may suffix with ;owner.
 */
using Interop.FB40CustomActionInterfaces;

namespace FBTFSourceControl
{
	internal class DeleteShelveSetAction : BaseAction
	{
		protected override string GetCommand()
		{
			return "shelve";
		}

		protected override void GetCommandArguments(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			IFBPropertyStore properties = Context.Properties;
			CommandLine.AddArgument("/delete", null, qtNone);
			AddShelveSet(Context, CommandLine);
		}
	}
}
