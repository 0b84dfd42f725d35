/*
 * Builds the merge command: recursion, optional /force, /candidate and /discard, a version
 * selector, optional /preview and /baseless, and /noprompt, with the source and destination paths
 * last. Each optional flag is read from the boolean property of the same name.
 */
using Interop.FB40CustomActionInterfaces;

namespace FBTFSourceControl
{
	using System;

	internal class MergeAction : BaseAction
	{
		protected override string GetCommand()
		{
			return "merge";
		}

		/// <summary>
		/// Returns null in place of the workspace directory, skipping BaseAction's lookup and its
		/// log message.
		/// </summary>
		public override string GetStartDir(IFBCustomActionExecuteContext Context)
		{
			return null;
		}

		protected override void GetCommandArguments(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			IFBPropertyStore properties = Context.Properties;
			string sourcePath = null;
			string destinationPath = null;

			AddRecursion(Context, CommandLine);
			if (properties.get_PropertyAsBoolean("force"))
			{
				CommandLine.AddArgument("/force", null, qtNone);
			}
			if (properties.get_PropertyAsBoolean("candidate"))
			{
				CommandLine.AddArgument("/candidate", null, qtNone);
			}
			if (properties.get_PropertyAsBoolean("discard"))
			{
				CommandLine.AddArgument("/discard", null, qtNone);
			}
			AddVersionSelector(Context, CommandLine);
			if (properties.get_PropertyAsBoolean("preview"))
			{
				CommandLine.AddArgument("/preview", null, qtNone);
			}
			if (properties.get_PropertyAsBoolean("baseless"))
			{
				CommandLine.AddArgument("/baseless", null, qtNone);
			}
			CommandLine.AddArgument("/noprompt", null, qtNone);
			
			// Source and destination are expanded last and always wrapped in double quotes; a
			// failed expansion throws, and GetCommandLine logs it and returns false.
			if (!Context.TryExpandExpression("Source Path", properties.get_PropertyAsString("fromPath"), 
                                             true, ref sourcePath))
			{
				throw new Exception();
			}
			CommandLine.AddArgument("\"" + sourcePath + "\"", null, qtNone);

			if (!Context.TryExpandExpression("Destination Path", 
                                             properties.get_PropertyAsString("toPath"), true, ref destinationPath))
			{
				throw new Exception();
			}
			CommandLine.AddArgument("\"" + destinationPath + "\"", null, qtNone);
		}
	}
}
