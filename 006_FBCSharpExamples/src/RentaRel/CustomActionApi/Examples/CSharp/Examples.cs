using System;
using System.Diagnostics;
using System.IO;

namespace RentaRel.CustomActionApi.Examples.CSharp
{
    public class DirAction : ExecuteProgramAction
    {
        public override string GetExecutablePath()
        {
            return Path.Combine(Environment.SystemDirectory, "cmd.exe");
        }

        public override string GetStartDir()
        {
            return ExpandProperty("StartDir", true);
        }

        public override bool GetCommandLine(CommandLineBuilder commandLine)
        {
            bool recurse = (bool)GetProperty("Recurse");
            string fileSpec = ExpandProperty("FileSpec", true);
            // No quoting by default keeps "/C dir /S" as separate bare tokens for cmd; only the
            // file spec is quoted, and only when it holds a space.
            commandLine.DefaultQuoting = Quoting.None;
            commandLine.AddArgument("/C", "dir");

            if (recurse) {
                commandLine.AddArgument("/S");
            }

            // The file spec goes last so that the /S switch comes before it.
            commandLine.AddArgument(fileSpec, Quoting.OnSpace);
            return true;
        }

        public override void Validate()
        {
            ValidateNonEmptyProperty("StartDir");
            ValidateNonEmptyProperty("FileSpec");
        }
    }
    

    public class ProcessIteratorAction : IteratorAction
    {
        private Process[] _processes;

        public ProcessIteratorAction()
        {
            // No variable is required, so the iterator can run without storing each process Id.
            VariableIsCompulsory = false;
        }

        public override string GetCurrentValue(int iteration)
        {
            // GetCurrentValue is called with a 1-based iteration, so iteration 1 reads the first
            // process and the last valid iteration equals the count returned by
            // InitialiseIterator.
            Process process = _processes[iteration - 1];
            SendMessage( "Process {0}, Id {1}", process.ProcessName, process.Id);
            return process.Id.ToString();
        }

        public override int InitialiseIterator()
        {
            string machineName = ExpandProperty("MachineName");
            string filter = ExpandProperty("ProcessName");
            bool noFilter = string.IsNullOrEmpty(filter);
            bool noMachine = string.IsNullOrEmpty(machineName);

            SendMessage("Listing {0} processes on {1}", noFilter ? "all" : "\"" + filter +  "\"" ,noMachine ? "local computer" : machineName);
            
            // Each combination of empty filter and empty machine picks the matching Process
            // overload, so an empty string is never passed as a name or machine.
            try {
                if (noFilter && noMachine) {
                    _processes = Process.GetProcesses();
                }
                else if (noMachine) {
                    _processes = Process.GetProcessesByName(filter);
                }
                else if (noFilter) {
                    _processes = Process.GetProcesses(machineName);
                }
                else {
                    _processes = Process.GetProcessesByName(filter, machineName);
                }
            }
            catch (InvalidOperationException invalidOpException) {
                // The failure is rethrown as an ActionException so the action reports it as a
                // failure with the original message.
                throw new ActionException("Failed to get list of processes : " + invalidOpException.Message);
            }
            
            SendMessage("Found {0} processes", _processes.Length);
            return _processes.Length;
        }

        public override void Validate()
        {
            // VariableIsCompulsory handles this sort of validation
        }

        /// <summary>
        /// Returns an array from a method that can be accessed via reflection.
        /// </summary>
        /// <param name="machine">
        /// Name of the machine to enumerate processes for. Can be left blank to specify the local machine.
        /// </param>
        /// <returns>Returns a list of process names of the specified machine.</returns>
        public object[] GetProcessNames(string machine) {
            Process[] processes;

            try {
                // An empty or null machine name means the local computer.
                processes = string.IsNullOrEmpty(machine) ? Process.GetProcesses() : Process.GetProcesses(machine);
            }
            catch (InvalidOperationException invalidOp) {
                System.Windows.Forms.MessageBox.Show("Failed to get process names : " + invalidOp.Message, "Failed to update");
                // Callers receive null rather than an empty array when the list cannot be read.
                return null;
            }
            
            
            // Each name is boxed to object because the method returns object[]; an empty process
            // list gives an empty array.
            return Array.ConvertAll(processes, p => (object)p.ProcessName);
        }

    }


    public class WhoAmIAction : ExecuteProgramAction
    {
        private string _username;

        public override string GetExecutablePath()
        {
            return Path.Combine(Environment.SystemDirectory, "whoami.exe");
        }

        public override bool GetCommandLine(CommandLineBuilder commandLine)
        {
            bool option = (bool)GetProperty("ShowAllDetails");
            if (option) {
                commandLine.AddArgument("/ALL");
            }
            else {
                // /ALL takes priority, so /USER is only added when ShowAllDetails is off; with
                // neither option set, whoami prints just the user name.
                option = (bool)GetProperty("ShowUserDetails");
                if (option) {
                    commandLine.AddArgument("/USER");
                }
            }

            return true;
        }

        public override void Validate()
        {
            // no additional validation
        }

        public override bool BeforeExecute()
        {
            // The field is cleared before each run so a name captured by an earlier run is never
            // written to the variable.
            _username = null;
            return base.BeforeExecute();
        }

        public override void OnOutput(string output, OutputType type)
        {
            // Only plain whoami output is a bare username; with /ALL or /USER the output holds
            // tables, and the error stream holds no name, so neither is captured.
            if (type == OutputType.StdOut && !((bool)GetProperty("ShowAllDetails") || (bool)GetProperty("ShowUserDetails"))) {
                _username = output.Trim();
            }
            
            base.OnOutput(output, type);
        }

        public override bool InterpretResult(int resultCode)
        {
            // The variable is only set when output was captured and a variable name was given,
            // since the variable is optional.
            if (!string.IsNullOrEmpty(_username) && !string.IsNullOrEmpty(GetString("Variable"))) {
                string variableName = GetString("Variable");
                SendMessage("Saved username to variable " +  variableName, MessageType.Output);
                Context.SetVariable(variableName, _username);
            }

            return base.InterpretResult(resultCode);
        }
    }
    
    // Delegating to a script event from within an action.
    public class LoginAction : StandardAction
    {
        public override bool Execute()
        {
            string userId = ExpandProperty("UserID", true);
            string password = ExpandProperty("Password");

            // can you guess the password?
            if (password == "1234") {
                // if they guessed the password then send them back an exciting message
                SendMessage("Congratulations " + userId + " - you have logged in!", MessageType.Output);
                // and fire the script event so the MSI can do some exciting things with the login.
                OnLoginScriptEvent(userId);
                return true;
            }
            
            SendMessage("Invalid User ID or Password", MessageType.Error);
            return false;
        }

        // Sets a parameter for the script event and then fires the event.
        // If the event returns false then the action will fail with an appropriate message.
        private void OnLoginScriptEvent(string userId)
        {
            // Script event parameter - accessed from the OnLogin script event as the UserID parameter.
            Interop.ICustomActionEvents events = Context.ActionEvents();
            // The UserID parameter must be set before the event runs so the OnLogin script can
            // read it.
            events.get_ActionEventsByName("OnLogin").set_ParameterValues("UserID", userId);
            // A false result from the script event is turned into an exception, which fails the
            // action.
            if (!Context.ExecuteEvent("OnLogin")) {
                throw new ActionException("An error occured in the OnLogin script event.");
            }
        }


        public override void Validate()
        {
            ValidateNonEmptyProperty("UserID");
            // The comparison ignores case under the current culture, so "Admin" and "ADMIN" are
            // rejected as well.
            if (GetString("UserID").Equals("admin", StringComparison.CurrentCultureIgnoreCase)) {
                SendValidationError("UserID", "User ID cannot be 'admin'");
            }
        }
    }
}
