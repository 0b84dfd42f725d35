/*
 * Builds the get command: explicit paths or the "." wildcard, a version selector unless
 * versionLatest is set, optional /all, /overwrite and /preview (taken from Pretend), then
 * recursion and /noprompt. Recursion is always added when no explicit paths are used.
 */
using Interop.FB40CustomActionInterfaces;

namespace FBTFSourceControl
{
	internal class GetAction : BaseAction
	{
		protected override string GetCommand()
		{
			return "get";
		}

		protected override void GetCommandArguments(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			IFBPropertyStore properties = Context.Properties;
			AddOptionalPathNames(Context, CommandLine);
			if (!properties.get_PropertyAsBoolean("versionLatest"))
			{
				AddVersionSelector(Context, CommandLine);
			}
			if (properties.get_PropertyAsBoolean("All"))
			{
				CommandLine.AddArgument("/all", null, qtNone);
			}
			if (properties.get_PropertyAsBoolean("Overwrite"))
			{
				CommandLine.AddArgument("/overwrite", null, qtNone);
			}
			if (properties.get_PropertyAsBoolean("Pretend"))
			{
				CommandLine.AddArgument("/preview", null, qtNone);
			}
			AddRecursion(Context, CommandLine);
			CommandLine.AddArgument("/noprompt", null, qtNone);
		}
	}
}
