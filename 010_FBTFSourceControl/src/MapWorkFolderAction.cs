/*
 * Maps a repository folder to a local folder with the workfold command. The expanded localPath
 * serves both as the start directory and as the last argument. The other arguments are /map, /s
 * with the server, an optional /workspace, and then the repository path.
 */
using Interop.FB40CustomActionInterfaces;

namespace FBTFSourceControl
{
	using System;

	internal class MapWorkFolderAction : BaseAction
	{
		protected override string GetCommand()
		{
			return "workfold";
		}

		/// <summary>
		/// If localPath cannot be expanded, this returns null rather than throwing;
		/// GetCommandArguments expands the same property again and throws if that fails.
		/// </summary>
		public override string GetStartDir(IFBCustomActionExecuteContext Context)
		{
			IFBPropertyStore properties = Context.Properties;
			string path = null;
			if (!Context.TryExpandExpression("Local folder to map", 
                                             properties.get_PropertyAsString("localPath"), true, ref path))
			{
				return null;
			}
			return path;
		}

		protected override void GetCommandArguments(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			IFBPropertyStore properties = Context.Properties;
			string remoteRepositoryPath = null;
			string localPath = null;
			if (!Context.TryExpandExpression("Local folder to map", properties.get_PropertyAsString("localPath"), true, ref localPath))
			{
				throw new Exception("Map work folder failed.");
			}
			CommandLine.AddArgument("/map", null, qtNone);
			string server = properties.get_PropertyAsString("serverName");
			if (!Context.TryExpandExpression("Server Name", server, true, ref server))
			{
				throw new Exception();
			}
			CommandLine.AddArgument("/s", server, qtNone);
			if (properties.get_PropertyAsBoolean("useWorkspace"))
			{
				string wsname = properties.get_PropertyAsString("workspace");
				if (!Context.TryExpandExpression("Workspace Name", wsname, true, ref wsname))
				{
					throw new Exception();
				}
                CommandLine.AddArgument("/workspace", wsname, qtAutoDouble);
			}
			if (!Context.TryExpandExpression("Repository Folder", properties.get_PropertyAsString("remotePath"), true, ref remoteRepositoryPath))
			{
				throw new Exception();
			}
			// Paths containing spaces are quoted by hand here, since both are added with qtNone.
			// Example: C:\My Work becomes "C:\My Work".
			if (remoteRepositoryPath.IndexOf(" ") > -1)
			{
				remoteRepositoryPath = "\"" + remoteRepositoryPath + "\"";
			}
			if (localPath.IndexOf(" ") > -1)
			{
				localPath = "\"" + localPath + "\"";
			}
			// The repository path and then the local path, each with an empty value, form the
			// final two arguments.
			CommandLine.AddArgument(remoteRepositoryPath, "", qtNone);
			CommandLine.AddArgument(localPath, "", qtNone);
		}
	}
}
