/*
 * Runs a directory listing through cmd.exe as a custom execute action and sends its output to the
 * log. GetExecutablePath supplies the system cmd.exe path, and GetCommandLine builds a dir command
 * from the expanded FileSpec and the Recurse flag. BeforeExecute requests redirected,
 * live-captured output with a hidden window, and OnStdOut and OnStdErr pass each chunk of that
 * output to the log. OnInterpretResult maps the exit code to success or failure. OnValidate
 * rejects blank StartDir or FileSpec properties.
 */
using System;

using Interop.FB50CustomActionInterfaces;

namespace FBCSharpExamples
{
    public class FBExecuteCSharpAction : IFBCustomExecuteAction
    {

        public FBExecuteCSharpAction()
        {

        }
    
        #region IFBCustomAction Members

        /// <summary>
        /// Logs a fixed message and returns false whatever result code iRes holds.
        /// </summary>
        public bool OnFailure(Interop.FB50CustomActionInterfaces.IFBCustomActionExecuteContext Context, int iRes)
        {

            Context.SendLogMessage("Failed!");

            return false;

        }

        public string GetStartDir(Interop.FB50CustomActionInterfaces.IFBCustomActionExecuteContext Context)
        {

            // TryExpandExpression writes the expanded text back into sStartDir through ref; its
            // boolean result is not checked, so the method returns whatever the variable holds
            // afterwards.
            string sStartDir = Context.Properties.get_PropertyAsString("StartDir");            
            
            Context.TryExpandExpression("StartDir", sStartDir, true, ref sStartDir);

            return sStartDir;
        }

        public bool OnInterpretResult(Interop.FB50CustomActionInterfaces.IFBCustomActionExecuteContext Context, int iRes)
        {

            // Only exit code 0 counts as success; any other code, including a negative one, yields
            // false.
            if (iRes == 0)
            {
            return true;
            }
            else
            {
                return false;              
            }
        }

        public void OnStdOut(Interop.FB50CustomActionInterfaces.IFBCustomActionExecuteContext Context, string Data)
        {

            Context.SendLogMessage(Data);
        }

        public bool GetCommandLine(Interop.FB50CustomActionInterfaces.IFBCustomActionExecuteContext Context, 
									Interop.FB50CustomActionInterfaces.IFBCommandLineBuilder CommandLine)
        {
            bool boRecurse = Context.Properties.get_PropertyAsBoolean("Recurse");
            string sFileSpec = Context.Properties.get_PropertyAsString("FileSpec");
            bool bo = Context.TryExpandExpression("FileSpec", sFileSpec, true, ref sFileSpec);

            // If FileSpec cannot be expanded, the method returns false before any argument is
            // added to the command line.
            if (!bo)
                return false;

            // For example, FileSpec "*.log" with Recurse true becomes "dir *.log /s", and with
            // Recurse false it stays "dir *.log".
            sFileSpec = "dir " + sFileSpec;

            bo = boRecurse;

            if (bo)
                sFileSpec = sFileSpec + " /s";

            // The whole dir command is passed as the value of one /c argument with default
            // quoting, so cmd.exe carries out that single command and then exits.
            CommandLine.AddArgument("/c", sFileSpec, Interop.FB50CustomActionInterfaces.ArgQuoteType.aqDefault);
            return true;
        }

        public string GetExecutablePath(Interop.FB50CustomActionInterfaces.IFBCustomActionExecuteContext Context)
        {
            // The path is built from the system directory, so the lookup does not depend on PATH.
            return System.Environment.SystemDirectory + "\\cmd.exe";            
        }

        public void OnStdErr(Interop.FB50CustomActionInterfaces.IFBCustomActionExecuteContext Context, string Data)
        {
            Context.SendLogMessage(Data);
        }

        public bool OnValidate(Interop.FB50CustomActionInterfaces.IFBCustomActionValidateContext Context)
        {
            bool bRes = true;
            string sStartDir = Context.Properties.get_PropertyAsString("StartDir");
            string sFileSpec = Context.Properties.get_PropertyAsString("FileSpec");

            // The two checks are independent, so each blank property gets its own validation
            // message instead of only the first one.
            if (sStartDir == null || sStartDir.Length == 0)
            {
                Context.SendValidationErrorMessage("StartDir", "startDir cannot be blank!");
                bRes = false;
            }
	
            if (sFileSpec == null || sFileSpec.Length == 0)
            {
                Context.SendValidationErrorMessage("FileSpec", "FileSpec cannot be blank!");
                bRes = false;
            }

            return bRes;
        }

        public bool BeforeExecute(Interop.FB50CustomActionInterfaces.IFBCustomActionExecuteContext Context, 
									Interop.FB50CustomActionInterfaces.IFBCommandLineBuilder CommandLine, ref bool RedirectStdOut, 
									ref bool RedirectStdErr, ref bool LiveCapture, ref bool HideWindow, ref bool WaitForCompletion)
        {
            // Requests that both output streams be captured live, with the window hidden, and that
            // the action wait until cmd.exe finishes before its result is interpreted.
            RedirectStdOut = true;
            RedirectStdErr = true;
            LiveCapture = true;
            HideWindow = true;
            WaitForCompletion = true;
            return true;
        }

        public bool OnSuccess(Interop.FB50CustomActionInterfaces.IFBCustomActionExecuteContext Context, int iRes)
        {
            Context.SendLogMessage("Success!");

            return true;
        }

        #endregion
    }
}
