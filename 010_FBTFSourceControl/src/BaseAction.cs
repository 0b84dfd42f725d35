/*
 * Supplies the shared execute-action behaviour that every command subclass inherits for running
 * the version-control command-line tool. GetCommandLine builds the arguments in a fixed order: the
 * subclass's command word, then /login credentials, then the subclass's own arguments from
 * GetCommandArguments, which it composes from the protected Add* helpers. Settings come from two
 * stores: Context.Properties for the single action, and a shared options object that holds
 * defaults such as the executable path and workspace path. BeforeExecute logs the command line
 * with the password masked and asks for hidden, redirected, waited execution. The output callbacks
 * forward lines to the log, and exit code 0 counts as success.
 */
using Interop.FB40CustomActionInterfaces;
using RentaRel.TeamFoundation.WorkItems;

namespace FBTFSourceControl
{
	using System;
    using System.Collections;   // ArrayList
	using System.IO;            // File
	using Microsoft.Win32;      // Registry

	internal abstract class BaseAction : IFBCustomExecuteAction
	{
		#region Constants

		/// <summary>
		/// Short aliases so subclasses can pass quote types without the enum prefix.
		/// </summary>
		protected const ArgQuoteType qtNone = ArgQuoteType.qtNone;
        protected const ArgQuoteType qtDouble = ArgQuoteType.qtDouble;
        protected const ArgQuoteType qtAutoDouble = ArgQuoteType.qtAutoDouble;

		#endregion

		#region Abstract

		protected abstract string GetCommand();

		protected abstract void GetCommandArguments(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine);

		#endregion

		#region IFBCustomExecuteAction Method Implementations

		public virtual bool BeforeExecute(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine, ref bool RedirectStdOut, ref bool RedirectStdErr, ref bool LiveCapture, ref bool HideWindow, ref bool WaitForCompletion)
		{
			string asString = CommandLine.AsString();
			// Only the copy sent to the log is masked; the builder keeps the real token. Example:
			// checkin /login:"bob","pw" /noprompt finds the comma after /login:, then the quote
			// that closes the token, searching from two characters past the comma, and logs
			// checkin /login:"bob",*PASSWORD* /noprompt.
			if (asString.IndexOf("/login:") > -1) 
			{
				int beg = asString.IndexOf(",", asString.IndexOf("/login:"));
				int end = asString.IndexOf("\"", beg+2);
				// If no comma follows /login:, or no closing quote follows the token, the whole
				// logged line becomes an error note, so the token is not logged in either case.
				if (beg == -1 || end == -1) 
				{
					asString = "(An error occured : Could not disguise password)";
				}
				else
				{
					asString = asString.Substring(0,beg+1)+"*PASSWORD*"+asString.Substring(end+1);
				}
			}
		
			Context.SendLogMessage("Command line: " + asString);
			// Every action runs hidden, with both streams redirected, and waits for completion;
			// the method always returns true.
			HideWindow = true;
			RedirectStdErr = true;
			RedirectStdOut = true;
			WaitForCompletion = true;
			return true;
		}

		/// <summary>
		/// Any exception becomes a logged message and a false return, so nothing propagates to the
		/// host. A credential failure gets its own message and stops before the subclass arguments
		/// are added.
		/// </summary>
		public virtual bool GetCommandLine(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			try 
			{
                CommandLine.AddArgument(GetCommand(), null, qtNone);
				// Puts ':' between names and values, giving /login:"user","token", which is the
				// form BeforeExecute searches for when it masks the password.
				CommandLine.DefNameValueSeparator = ":";
                try
                {
                    AddCredentialArguments(Context, CommandLine);
                }
                catch (Exception e)
                {
                    Context.SendLogMessage("Could not add username/password details : ");
                    Context.SendLogMessage(e.Message);
                    return false;
                }
                GetCommandArguments(Context, CommandLine);
			}
			catch (Exception e)
			{
				Context.SendLogMessage("An error occured generating the command line:");
				Context.SendLogMessage(e.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Resolves the tool path from the options object and logs it; exceptions from the lookup
		/// propagate to the caller.
		/// </summary>
		public string GetExecutablePath(IFBCustomActionExecuteContext Context)
		{
			IFBPropertyStore properties = GetOptions(Context).Properties;
			string exe = GetExecutablePath(properties);
			Context.SendLogMessage("Path to Executable: " + exe);
			return exe;
		}

		/// <summary>
		/// A configured ExecutablePath is used as it is and throws if the file is missing, with no
		/// fallback to detection. When the property is empty or cannot be read, the path is derived
		/// from the default value of the devenv.exe App Paths registry key by swapping the file
		/// name, trying tf.exe and then h.exe. Example: C:\VS\IDE\devenv.exe becomes
		/// C:\VS\IDE\tf.exe.
		/// </summary>
		public string GetExecutablePath(IFBPropertyStore properties)
		{
			string exe = null;
			try
			{
				exe = properties.get_PropertyAsString("ExecutablePath");
			}
			catch
			{
				exe = null;
			}
			if (exe == null || exe == "")
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\devenv.exe");
				if (key != null)
				{
					exe = (string) key.GetValue(null);
					if (exe != null)
					{
						exe = exe.Substring(0, exe.LastIndexOf('\\') + 1) + "tf.exe";
						if (!File.Exists(exe))
						{	
                            // When using the Team Explorer Everywhere
                            // the executable is named h.exe rather than tf.exe
                            // If that's the case, the above check will fail, so
                            // check for that other file name
                            exe = exe.Substring(0, exe.LastIndexOf('\\') + 1) +
                                     "h.exe";
                            if (!File.Exists(exe))
                            {
                                exe = null;
                            }
						}
						// Writing the detected result back to the options means later calls read
						// it as the configured path instead of probing the registry again.
						properties.set_PropertyAsString("ExecutablePath", exe);
					}
					key.Close();
				}
			}
			// A detected path already exists at this point, so this check only fires for a
			// configured path.
			if (exe != null && !File.Exists(exe))
			{
				throw new Exception("The specified path: " + exe + " does not exist.");
			}
			if (exe != null)
				return exe;
			// Reached when nothing is configured and the registry key or its value is missing, or
			// when neither tool executable exists beside devenv.exe.
			throw new Exception("The path to the Team Foundation executable has not been specified and cannot be autodetected.");
		}

		/// <summary>
		/// Uses the per-action customWorkspacePath when useCustomWorkspacePath is set, and
		/// otherwise the options' defaultWorkspacePath, then expands it. On any error it logs and
		/// returns an empty string instead of throwing.
		/// </summary>
		public virtual string GetStartDir(IFBCustomActionExecuteContext Context)
		{
			string startDir;
			try
			{					
				IFBPropertyStore properties = Context
                                .GetOptionsObject("Version Control Systems", 
                                                  "Team Foundation Source Control").Properties;
				IFBPropertyStore localProperties = Context.Properties;

				if (localProperties.get_PropertyAsBoolean("useCustomWorkspacePath"))
				{
					startDir = localProperties.get_PropertyAsString("customWorkspacePath");
				}
				else
				{
					startDir = properties.get_PropertyAsString("defaultWorkspacePath");
				}
				startDir = Context.ExpandExpression(startDir, true);
			}
			catch (Exception e)
			{
				Context.SendLogMessage("An error occured trying to set the workspace directory.");
				Context.SendLogMessage(e.Message);
				return "";
			}
			Context.SendLogMessage("Workspace Directory: " + startDir);
			return startDir;
		}

		public bool OnFailure(IFBCustomActionExecuteContext Context, int iRes)
		{
			Context.SendLogMessage("Failed!");
			return false;
		}

		/// <summary>
		/// Exit code 0 is success and anything else is failure; CheckInAction overrides this to
		/// accept a check-in with nothing to commit.
		/// </summary>
		public virtual bool OnInterpretResult(IFBCustomActionExecuteContext Context, int iRes)
		{
			return (0 == iRes);
		}

		/// <summary>
		/// Each stderr line is logged with an "Error: " prefix, while stdout lines are logged
		/// unchanged.
		/// </summary>
		public virtual void OnStdErr(IFBCustomActionExecuteContext Context, string Data)
		{
			Context.SendLogMessage("Error: " + Data);
		}

		public virtual void OnStdOut(IFBCustomActionExecuteContext Context, string Data)
		{
			Context.SendLogMessage(Data);
		}

		public bool OnSuccess(IFBCustomActionExecuteContext Context, int iRes)
		{
			Context.SendLogMessage("Done.");
			return true;
		}

		/// <summary>
		/// Validation runs the same lookup as execution, so it may autodetect the path and store it
		/// in the options as a side effect.
		/// </summary>
		public bool OnValidate(IFBCustomActionValidateContext Context)
		{
			IFBPropertyStore options = Context.GetOptionsObject("Version Control Systems", "Team Foundation Source Control").Properties;

            try 
			{
				GetExecutablePath(options);
			}
			catch 
			{
				Context.SendValidationErrorMessage("Executable Path", 
                    "The executable path could not be found. Please go to Tools->Options->Version Control Systems.");
				return false;
			}

			return true;
		}

		#endregion

		#region Protected

		protected IFBOptionsObject GetOptions(IFBCustomActionExecuteContext Context)
		{
			return Context.GetOptionsObject("Version Control Systems", "Team Foundation Source Control");
		}

		/// <summary>
		/// The first flag that is set wins, in the order date, changeset, label, workspace; with
		/// none set the spec is just T. Example: versionChangeset with Changeset 1234 gives C1234,
		/// which is expanded and then added as the /version value. The date is formatted with
		/// ToShortDateString, so its text follows the current culture.
		/// </summary>
		protected void AddVersionSelector(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			IFBPropertyStore properties = Context.Properties;
			string versionSpec;

			if (properties.get_PropertyAsBoolean("versionDate"))
			{
			    versionSpec = "D" + 
                     Utils.DelphiDateTimeConvert(properties.get_PropertyAsDouble("Date")).ToShortDateString();
			}
			else if (properties.get_PropertyAsBoolean("versionChangeset"))			
			{
				versionSpec = "C" + properties.get_PropertyAsInteger("Changeset");
			}
			else if (properties.get_PropertyAsBoolean("versionLabel"))			
			{
				versionSpec = "L" + properties.get_PropertyAsString("Label");
			}
			else if (properties.get_PropertyAsBoolean("versionWorkspace"))			
			{
				versionSpec = "W" + properties.get_PropertyAsString("WorkspaceName"); 
			}
			else
			{
				versionSpec = "T";
			}

			try 
			{
				versionSpec = Context.ExpandExpression(versionSpec, true);
			} 
			catch (Exception e)
			{
				// Rethrown with the unexpanded spec in the message; GetCommandLine logs it and
				// returns false.
				throw new Exception("Could not expand selector argument : " + versionSpec + " " + e.Message);
			}
            CommandLine.AddArgument("/version", versionSpec, qtAutoDouble);
		}

		protected void AddOptionalPathNames(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			// Same as below, but add '.' as a wildcard
			AddOptionalPathNames(Context, CommandLine, ".");
		}

		/// <summary>
		/// When usePathNames is off, the catch-all wildcard takes the place of explicit paths, so
		/// this helper never emits an empty path list.
		/// </summary>
		protected void AddOptionalPathNames(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine, string CatchAllWildcard)
		{
			IFBPropertyStore properties = Context.Properties;
			bool usePathNames = properties.get_PropertyAsBoolean("usePathNames");
			if (usePathNames)
			{
				AddDefinitePathNames(Context, CommandLine);
			}
			else
			{
				CommandLine.AddArgument(CatchAllWildcard, null, qtNone);
			}
		}

		/// <summary>
		/// Throws when the expanded list is empty, which aborts the command through
		/// GetCommandLine's catch. Each path is wrapped in double quotes here, so a path containing
		/// spaces stays one argument.
		/// </summary>
		protected void AddDefinitePathNames(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			string[] paths;
			ExtractPathNames(Context, out paths);
			if (paths == null || paths.Length == 0)
			{
				throw new Exception("No pathnames were found.");
			}
			for (int i = 0; i < paths.Length; i++)
			{
				CommandLine.AddArgument("\""+paths[i]+"\"", null, qtNone);
			}
		}

		/// <summary>
		/// Splits the expanded Pathnames text on newlines and tabs, trims spaces, CR, LF and tabs,
		/// and drops blank entries; spaces inside a path are kept. Example: "a.cs\r\n\r\n b.cs\t"
		/// splits into "a.cs\r", "\r", " b.cs" and "", and yields a.cs and b.cs.
		/// </summary>
		protected void ExtractPathNames(IFBCustomActionExecuteContext Context, out string[] result)
		{
			string expanded = null;
			if (!Context.TryExpandExpression("Pathnames", (Context.Properties).get_PropertyAsString("Pathnames"), true, ref expanded))
			{
				throw new Exception("Paths could not be expanded.");
			}
			string[] paths = expanded.Split('\n','\t');
			ArrayList files = new ArrayList();
			int i;
			for ( i = 0; i < paths.Length; i++)
			{
				paths[i] = paths[i].Trim(' ','\r','\n', '\t');
				if (paths[i] != "")
				{
					files.Add(paths[i]);
				}
			}

			result = (string[]) files.ToArray(typeof(string));
		}

		/// <summary>
		/// Without explicit paths, /recursive is always added; with explicit paths it follows
		/// recursePathNames.
		/// </summary>
		protected void AddRecursion(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			IFBPropertyStore properties = Context.Properties;
            try {
                bool usePathNames = properties.get_PropertyAsBoolean("usePathNames");
                if (usePathNames == false)
                {
                    // Add '/recursive' automatically
                    CommandLine.AddArgument("/recursive", null, qtNone);
                    return;
                }
			} catch (Exception e) {}
            if (properties.get_PropertyAsBoolean("recursePathNames"))
			{
				CommandLine.AddArgument("/recursive", null, qtNone);
			}
			// else we don't give the /recursive argument
		}

		/// <summary>
		/// Adds no argument when the expanded comment is empty. Line breaks become spaces so the
		/// comment stays on one command line: "Fix\r\nbug" becomes "Fix bug".
		/// </summary>
		protected void AddComment(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			IFBPropertyStore properties = Context.Properties;
			string comment = properties.get_PropertyAsString("Comment");
			comment = Context.ExpandExpression(comment, true);
			if (comment == null || comment == "") 
				return;
			comment = comment.Replace("\r\n", " ").Replace('\n',' ');
			CommandLine.AddArgument("/comment", comment, qtDouble);
		}

		/// <summary>
		/// Always emits exactly one /lock argument. LockCheckOut takes precedence over LockCheckIn,
		/// and with neither set, /lock:none is passed explicitly.
		/// </summary>
		protected void AddLockingType(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			IFBPropertyStore properties = Context.Properties;
			if (properties.get_PropertyAsBoolean("LockCheckOut"))
			{
				CommandLine.AddArgument("/lock", "checkout", qtNone);
			}
			else if (properties.get_PropertyAsBoolean("LockCheckIn"))
			{
				CommandLine.AddArgument("/lock", "checkin", qtNone);
			}
			else
			{
				CommandLine.AddArgument("/lock", "none", qtNone);
			}
		}

		/// <summary>
		/// Produces the shelveset name, optionally followed by ;owner. Example: name nightly, with
		/// useOwner set and Owner builder, gives nightly;builder. A useOwner that cannot be read
		/// counts as false, and the emptiness test applies to the raw Owner before expansion.
		/// </summary>
		protected void AddShelveSet(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			IFBPropertyStore properties = Context.Properties;
			string name = properties.get_PropertyAsString("shelvesetname");		
			if (!Context.TryExpandExpression("Shelveset Name", name, true, ref name))
			{
				throw new Exception();
			}
			bool useOwner = false;
            try
            {
                useOwner = properties.get_PropertyAsBoolean("useOwner");
            }
            catch (Exception e) { }

			if (useOwner == true)
			{
				string owner = properties.get_PropertyAsString("Owner");
				if (owner != "")
				{
					if (!Context.TryExpandExpression("Shelveset Owner", owner, true, ref owner))
					{
						throw new Exception();
					}
					name = name + ";" + owner;
				}
			}
			CommandLine.AddArgument(name, null, qtAutoDouble);
		}

		/// <summary>
		/// Produces name or name@scope, quoting each part if it contains a space. A scope that is
		/// empty or fails to read or expand is left out.
		/// </summary>
		protected void AddLabelName(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
			IFBPropertyStore properties = Context.Properties;
			string labelName = properties.get_PropertyAsString("labelname");
			string labelScope = null;			
			if (!Context.TryExpandExpression("Label Name", labelName, true, ref labelName))
			{
				throw new Exception();
			}
			// If the name has a space in it, wrap it with quotes.
			if (labelName.IndexOf(" ") > -1)
			{
				labelName = "\"" + labelName + "\"";
			}

			try 
			{
				labelScope = properties.get_PropertyAsString("labelscope");
				// The scope is expanded with false as the second argument, unlike the name.
				// Example: name Release 1 with scope $/Proj yields "Release 1"@$/Proj as one
				// argument.
				labelScope = Context.ExpandExpression(labelScope, false);
				if (labelScope != null && labelScope.IndexOf(" ") > -1) 
				{
					labelScope = "\"" + labelScope + "\"";
				}
			} 
			catch 
			{ 
				labelScope = null;
			}
			if (!string.IsNullOrEmpty(labelScope))
			{
				CommandLine.AddArgument(labelName + "@" + labelScope, null, qtNone);
			}
			else
			{
				CommandLine.AddArgument(labelName, null, qtNone);
			} 
		}

		#endregion

		#region Private

		/// <summary>
		/// Per-action Username and Token replace the option defaults only when UseCredentials is
		/// set. Tokens are stored encrypted and are decrypted through the context before expansion.
		/// With an empty username, no /login is added and the token is ignored. Expansion errors
		/// are rethrown naming the field, for GetCommandLine to log.
		/// </summary>
		private void AddCredentialArguments(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine)
		{
		   IFBPropertyStore options = GetOptions(Context).Properties;
		   IFBPropertyStore properties = Context.Properties;
		   string username;
		   string token;
		   
		   // If we're using credentials for this individual transaction, then
		   // fetch them out of the 'local' settings object, (and add them after
		   // we expand any variables, of course!)
		   
		   if (properties.get_PropertyAsBoolean("UseCredentials"))
		   {
			  username = properties.get_PropertyAsString("Username");
			  token = Context.DecryptString(properties.get_PropertyAsString("Token"));
		   }
		   else
		   {
			  username = options.get_PropertyAsString("DefUsername");
			  token = Context.DecryptString(options.get_PropertyAsString("DefToken"));
		   }
		
		   try 
		   {
		      username = Context.ExpandExpression(username, true);
		   } 
		   catch (Exception e)
		   {
			   throw new Exception("Could not expand username : " + e.Message);
		   }

		   if (username != "" && username != null) 
		   {
			   try 
			   {
				   if (username != "")
				   {
					   token = Context.ExpandExpression(token, true);
				   }
			   } 
			   catch (Exception e)
			   {
				   throw new Exception("Could not expand password : " + e.Message);
			   }
               // The value is "user","token", so the colon separator produces
               // /login:"user","token", the exact shape BeforeExecute masks.
               CommandLine.AddArgument("/login", 
                   "\"" + username + "\",\"" + token + "\"", qtNone);
		   }
		}

		#endregion
	}
}
