/*
 * Builds the branch command from the expanded fromPath and toPath, each wrapped in double quotes,
 * then adds a version selector, /noget unless doGet is set, a /lock mode, /noprompt and recursion.
 * A path that fails to expand throws, which GetCommandLine turns into a logged failure.
 */
using Interop.FB40CustomActionInterfaces;

namespace FBTFSourceControl
{
	using System;

	internal class BranchAction : BaseAction
	{
		protected override string GetCommand()
		{
			return "branch";
		}

		/// <summary>
		/// Returns null instead of a workspace directory, skipping BaseAction's lookup and its log
		/// message.
		/// </summary>
		public override string GetStartDir(IFBCustomActionExecuteContext Context)
		{
			return null;
		}

		protected override void GetCommandArguments(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			IFBPropertyStore properties = Context.Properties;
			string newPath = null;
			string otherPath = null;
			if (!Context.TryExpandExpression("Source Path", properties.get_PropertyAsString("fromPath"), true, ref newPath))
			{
				throw new Exception();
			}
			CommandLine.AddArgument("\"" + newPath + "\"", null, qtNone);
			if (!Context.TryExpandExpression("Destination Path", properties.get_PropertyAsString("toPath"), true, ref otherPath))
			{
				throw new Exception();
			}
			CommandLine.AddArgument("\"" + otherPath + "\"", null, qtNone);
			AddVersionSelector(Context, CommandLine);
			if (!properties.get_PropertyAsBoolean("doGet"))
			{
				CommandLine.AddArgument("/noget", null, qtNone);
			}
			AddLockingType(Context, CommandLine);
			CommandLine.AddArgument("/noprompt", null, qtNone);
			AddRecursion(Context, CommandLine);
		}
	}
}
