/*
 * Builds the label command: the label name with an optional scope, an optional expanded /owner,
 * the required paths, a version selector, an optional comment, a /child mode and recursion.
 */
using Interop.FB40CustomActionInterfaces;

namespace FBTFSourceControl
{
	using System;

	internal class LabelAction : BaseAction
	{
		protected override string GetCommand()
		{
			return "label";
		}

		protected override void GetCommandArguments(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			IFBPropertyStore properties = Context.Properties;

			// The owner is read raw; an empty raw value leaves out /owner, and this check happens
			// before expansion.
			string labelOwner = properties.get_PropertyAsString("labelowner");
			AddLabelName(Context, CommandLine);
			if (labelOwner != null && labelOwner != "")
			{
				if (!Context.TryExpandExpression("Label Owner", labelOwner, true, ref labelOwner))
				{
					throw new Exception();
				}
				CommandLine.AddArgument("/owner", labelOwner, qtAutoDouble);
			}

			AddDefinitePathNames(Context, CommandLine);
			AddVersionSelector(Context, CommandLine);
			AddComment(Context, CommandLine);
			// childReplace wins over childMerge; with neither set, no /child argument is passed.
			if (properties.get_PropertyAsBoolean("childReplace"))
			{
				CommandLine.AddArgument("/child", "replace", qtNone);
			}
			else if (properties.get_PropertyAsBoolean("childMerge"))
			{
				CommandLine.AddArgument("/child", "merge", qtNone);
			}
			AddRecursion(Context, CommandLine);
		}
	}
}
