// Stand-in for the host maker's managed action SDK (RentaRel.CustomActionApi): the members the plug-ins call.
using System;
using System.Collections.Generic;
using RentaRel.CustomActionApi.Interop;
using FB40 = Interop.FB40CustomActionInterfaces;
using FB50 = Interop.FB50CustomActionInterfaces;

namespace RentaRel.CustomActionApi
{
	public enum MessageType { Output, Error }

	public enum OutputType { StdOut, StdErr }

	public enum Quoting { None, Always, OnSpace }

	public class ActionException : Exception
	{
		public ActionException(string message) : base(message) { }
	}

	/// <summary>Joins arguments with spaces; a name and value are joined by DefNameValueSeparator.</summary>
	public class CommandLineBuilder : FB40.IFBCommandLineBuilder, FB50.IFBCommandLineBuilder
	{
		private readonly List<string> _arguments = new List<string>();

		public Quoting DefaultQuoting { get; set; } = Quoting.OnSpace;

		public string DefNameValueSeparator { get; set; } = " ";

		public void AddArgument(string argument) { AddArgument(argument, null, DefaultQuoting); }

		public void AddArgument(string argument, Quoting quoting) { AddArgument(argument, null, quoting); }

		public void AddArgument(string name, string value) { AddArgument(name, value, DefaultQuoting); }

		public void AddArgument(string name, string value, Quoting quoting)
		{
			_arguments.Add(string.IsNullOrEmpty(value) ? Quote(name, quoting) : name + DefNameValueSeparator + Quote(value, quoting));
		}

		public void AddArgument(string name, string value, FB40.ArgQuoteType quote) { AddArgument(name, value, ToQuoting((int)quote)); }

		public void AddArgument(string name, string value, FB50.ArgQuoteType quote) { AddArgument(name, value, ToQuoting((int)quote)); }

		public string AsString() { return string.Join(" ", _arguments); }

		// qtNone, qtDouble, qtAutoDouble, aqDefault in that order in both interop generations.
		private Quoting ToQuoting(int quote)
		{
			return quote == 0 ? Quoting.None : quote == 1 ? Quoting.Always : quote == 2 ? Quoting.OnSpace : DefaultQuoting;
		}

		private static string Quote(string text, Quoting quoting)
		{
			bool quote = quoting == Quoting.Always || (quoting == Quoting.OnSpace && text.IndexOf(' ') >= 0);
			return quote ? "\"" + text + "\"" : text;
		}
	}

	/// <summary>An action that validates and executes; an ActionException fails it with its message.</summary>
	public abstract class StandardAction : ICustomAction
	{
		private ICustomActionValidateContext _validateContext;
		private bool _valid;

		public ICustomActionExecuteContext Context { get; private set; }

		private IPropertyStore Properties
		{
			get { return Context != null ? Context.Properties : _validateContext.Properties; }
		}

		public abstract bool Execute();

		public virtual void Validate() { }

		public bool OnExecute(ICustomActionExecuteContext context)
		{
			Context = context;
			try
			{
				return Execute();
			}
			catch (ActionException e)
			{
				context.SendLogMessage(e.Message, StatusType.Error);
				return false;
			}
		}

		public virtual bool OnValidate(ICustomActionValidateContext context)
		{
			_validateContext = context;
			_valid = true;
			Validate();
			return _valid;
		}

		public bool SupportsAbort() { return false; }

		public void AbortAction(ICustomActionExecuteContext context) { }

		/// <summary>The property's text as bool or int where it parses as one, else the text.</summary>
		public object GetProperty(string name)
		{
			string text = GetString(name);
			bool flag;
			int number;
			if (bool.TryParse(text, out flag)) return flag;
			if (int.TryParse(text, out number)) return number;
			return text;
		}

		public string GetString(string name) { return Properties.get_PropertyAsString(name); }

		public string GetOptionString(string category, string page, string name)
		{
			return Context.GetOptionsObject(category, page).Properties.get_PropertyAsString(name);
		}

		public string ExpandExpression(string expression) { return Expand(expression, true); }

		public string ExpandProperty(string name) { return ExpandProperty(name, true); }

		public string ExpandProperty(string name, bool required) { return Expand(GetString(name), required); }

		// Validation expands through the validate context, execution through the execute one.
		private string Expand(string expression, bool required)
		{
			return Context != null ? Context.ExpandExpression(expression, required) : _validateContext.ExpandExpression(expression, required);
		}

		public void SendMessage(string format, params object[] args)
		{
			Context.SendLogMessage(string.Format(format, args), StatusType.Information);
		}

		public void SendMessage(string message, MessageType type)
		{
			Context.SendLogMessage(message, type == MessageType.Error ? StatusType.Error : StatusType.Information);
		}

		public void SendValidationError(string name, string message)
		{
			_validateContext.SendValidationErrorMessage(name, message);
			_valid = false;
		}

		public void ValidateNonEmptyProperty(string name)
		{
			if (string.IsNullOrEmpty(GetString(name)))
			{
				SendValidationError(name, name + " cannot be empty");
			}
		}
	}

	/// <summary>Runs a program: the host asks for it, runs it and hands each output line back.</summary>
	public abstract class ExecuteProgramAction : StandardAction
	{
		public abstract string GetExecutablePath();

		public virtual string GetStartDir() { return ""; }

		public abstract bool GetCommandLine(CommandLineBuilder commandLine);

		public virtual bool BeforeExecute() { return true; }

		public virtual void OnOutput(string output, OutputType type)
		{
			SendMessage(output, type == OutputType.StdErr ? MessageType.Error : MessageType.Output);
		}

		public virtual bool InterpretResult(int resultCode) { return resultCode == 0; }

		public override bool Execute()
		{
			string executable = GetExecutablePath();
			string startDir = GetStartDir();
			CommandLineBuilder commandLine = new CommandLineBuilder();
			if (!GetCommandLine(commandLine) || !BeforeExecute())
			{
				return false;
			}
			return InterpretResult(HostStandIn.ProgramRunner.Run(executable, startDir, commandLine.AsString(), OnOutput));
		}
	}

	/// <summary>Counts the items, then puts each value into the variable named by IteratorVariable.</summary>
	public abstract class IteratorAction : StandardAction
	{
		public bool VariableIsCompulsory { get; set; } = true;

		public abstract int InitialiseIterator();

		public abstract string GetCurrentValue(int iteration);

		public override bool OnValidate(ICustomActionValidateContext context)
		{
			bool valid = base.OnValidate(context);
			if (VariableIsCompulsory && string.IsNullOrEmpty(context.Properties.get_PropertyAsString("IteratorVariable")))
			{
				context.SendValidationErrorMessage("IteratorVariable", "An iterator variable must be chosen");
				valid = false;
			}
			return valid;
		}

		public override bool Execute()
		{
			string variable = GetString("IteratorVariable");
			int count = InitialiseIterator();
			for (int iteration = 1; iteration <= count; iteration++)
			{
				string value = GetCurrentValue(iteration);
				if (!string.IsNullOrEmpty(variable))
				{
					Context.SetVariable(variable, value);
				}
			}
			return true;
		}
	}
}
