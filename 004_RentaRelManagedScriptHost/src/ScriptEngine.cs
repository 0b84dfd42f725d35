/*
 * Runs a PowerShell script in a new runspace for a COM caller and passes each PowerShell stream to
 * the caller's callback as records arrive. Parameters are copied in as session variables and the
 * constant list as constant variables. The script then starts asynchronously, and the calling
 * thread waits for it to end or for the caller's native stop event. The result is false on a stop,
 * on a RuntimeException, or on any end state other than Completed.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace RentaRel.ManagedScriptHost
{
    /// <summary>
    /// Runs a PowerShell script for the native host: its parameters become variables, its
    /// constants read-only constants, and every stream goes to the host's callback.
    /// </summary>
    [Guid("2FB525EA-62E5-428B-B34C-AC2DA62FDA12")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class ScriptEngine : IVSScriptEngine
    {
        /// <summary>
        /// This is the same instance GetConstantList hands out, so entries the caller adds to it
        /// apply to every later run of this engine.
        /// </summary>
        private ScriptConstantList _constants = new ScriptConstantList();
        private string _libraryPath;

        public IVSScriptConstantList GetConstantList()
        {
            return _constants;
        }

        /// <summary>
        /// Modules in this folder can be imported by name.
        /// </summary>
        public void SetLibraryPath(string LibraryPath)
        {
            _libraryPath = LibraryPath;
        }

        /// <summary>
        /// Returns false when the script fails with a terminating error or is stopped through
        /// TerminateEvent (IntPtr.Zero means there is none).
        /// </summary>
        public bool ExecuteScript(string Script, IVSScriptParamCollection Params, IVSScriptCallback Callback, IntPtr TerminateEvent)
        {
            TriggerFilesWrapper.TryWrapFBTriggerFiles(Params);
            VariablesWrapper.TryWrapFBVariables(Params);
            string modulePath = Environment.GetEnvironmentVariable("PSModulePath") ?? "";
            // PSModulePath belongs to the whole process, so the change outlives this run, and the
            // lookup among its entries keeps a later run from prepending it again. Example: "A;B"
            // with library "L" becomes "L;A;B", and the next run finds "L" and leaves it. The
            // match is an exact string comparison.
            if (!string.IsNullOrEmpty(_libraryPath) && Array.IndexOf(modulePath.Split(Path.PathSeparator), _libraryPath) < 0)
                Environment.SetEnvironmentVariable("PSModulePath", _libraryPath + Path.PathSeparator + modulePath);

            using (Runspace runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault()))
            using (PowerShell shell = PowerShell.Create())
            {
                runspace.Open();
                foreach (IVSScriptParam param in Params)
                    runspace.SessionStateProxy.SetVariable(param.Name, param.ParamValue);
                foreach (var constant in _constants.List)
                    runspace.SessionStateProxy.PSVariable.Set(new PSVariable(constant.Key, constant.Value, ScopedItemOptions.Constant));

                shell.Runspace = runspace;
                shell.AddScript(Script);
                PSDataCollection<PSObject> output = new PSDataCollection<PSObject>();
                Route(output, o => Callback.WriteLine(o == null ? "" : o.ToString()));
                Route(shell.Streams.Information, r => Callback.WriteLine(r.ToString()));
                Route(shell.Streams.Error, r => Callback.WriteErrorLine(r.ToString()));
                Route(shell.Streams.Warning, r => Callback.WriteWarningLine(r.Message));
                Route(shell.Streams.Verbose, r => Callback.WriteVerboseLine(r.Message));
                Route(shell.Streams.Debug, r => Callback.WriteDebugLine(r.Message));
                Route(shell.Streams.Progress, r => Callback.WriteProgress(r.Activity, r.CurrentOperation, r.PercentComplete, (int)r.RecordType, r.SecondsRemaining, r.StatusDescription));

                IAsyncResult running = shell.BeginInvoke<PSObject, PSObject>(null, output);
                if (TerminateEvent != IntPtr.Zero)
                {
                    EventWaitHandle terminate = new EventWaitHandle(false, EventResetMode.ManualReset);
                    // The event created above only carries the caller's handle, and ownsHandle
                    // false keeps the wrapper from closing it.
                    terminate.SafeWaitHandle = new SafeWaitHandle(TerminateEvent, false);
                    // WaitAny gives the lowest index among the signalled handles, so 1 means the
                    // stop event came while the script was still running.
                    if (WaitHandle.WaitAny(new WaitHandle[] { running.AsyncWaitHandle, terminate }) == 1)
                    {
                        shell.Stop();
                        Callback.WriteErrorLine("The script was terminated.");
                        return false;
                    }
                }
                try
                {
                    // EndInvoke blocks until the script ends and rethrows its terminating error.
                    // Exceptions that are not RuntimeException go on to the caller.
                    shell.EndInvoke(running);
                }
                catch (RuntimeException e)
                {
                    Callback.WriteErrorLine(e.Message);
                    return false;
                }
                // Non-terminating errors only reach the error stream, so a script that wrote
                // errors but finished still returns true.
                return shell.InvocationStateInfo.State == PSInvocationState.Completed;
            }
        }

        private static void Route<T>(PSDataCollection<T> stream, Action<T> write)
        {
            // Each record is read back by its index on the thread that added it. Routing is wired
            // before BeginInvoke, so no early record is missed.
            stream.DataAdded += (sender, e) => write(stream[e.Index]);
        }
    }
}
