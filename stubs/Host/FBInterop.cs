// Stand-in for the host's older plug-in interfaces (FB40 and FB50 generations), as the plug-ins call them.
namespace Interop.FB40CustomActionInterfaces
{
	public enum ArgQuoteType { qtNone, qtDouble, qtAutoDouble, aqDefault }

	public interface IFBCommandLineBuilder
	{
		void AddArgument(string Name, string Value, ArgQuoteType Quote);
		string DefNameValueSeparator { get; set; }
		string AsString();
	}

	public interface IFBPropertyStore
	{
		string get_PropertyAsString(string Name);
		void set_PropertyAsString(string Name, string Value);
		bool get_PropertyAsBoolean(string Name);
		int get_PropertyAsInteger(string Name);
		double get_PropertyAsDouble(string Name);
	}

	public interface IFBOptionsObject
	{
		IFBPropertyStore Properties { get; }
	}

	public interface IFBCustomActionValidateContext
	{
		IFBPropertyStore Properties { get; }
		IFBOptionsObject GetOptionsObject(string Category, string Name);
		void SendValidationErrorMessage(string PropertyName, string Message);
	}

	public interface IFBCustomActionExecuteContext
	{
		IFBPropertyStore Properties { get; }
		IFBOptionsObject GetOptionsObject(string Category, string Name);
		void SendLogMessage(string Message);
		string ExpandExpression(string Expression, bool Required);
		bool TryExpandExpression(string Name, string Expression, bool Required, ref string Result);
		string DecryptString(string Value);
	}

	public interface IFBCustomAction
	{
		bool OnExecute(IFBCustomActionExecuteContext Context);
		bool OnValidate(IFBCustomActionValidateContext Context);
		bool SupportsAbort();
		void AbortAction(IFBCustomActionExecuteContext Context);
	}

	public interface IFBCustomExecuteAction
	{
		bool OnValidate(IFBCustomActionValidateContext Context);
		string GetExecutablePath(IFBCustomActionExecuteContext Context);
		string GetStartDir(IFBCustomActionExecuteContext Context);
		bool GetCommandLine(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine);
		bool BeforeExecute(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine, ref bool RedirectStdOut, ref bool RedirectStdErr, ref bool LiveCapture, ref bool HideWindow, ref bool WaitForCompletion);
		void OnStdOut(IFBCustomActionExecuteContext Context, string Data);
		void OnStdErr(IFBCustomActionExecuteContext Context, string Data);
		bool OnInterpretResult(IFBCustomActionExecuteContext Context, int iRes);
		bool OnSuccess(IFBCustomActionExecuteContext Context, int iRes);
		bool OnFailure(IFBCustomActionExecuteContext Context, int iRes);
	}
}

namespace Interop.FB50CustomActionInterfaces
{
	public enum ArgQuoteType { qtNone, qtDouble, qtAutoDouble, aqDefault }

	public interface IFBCommandLineBuilder
	{
		void AddArgument(string Name, string Value, ArgQuoteType Quote);
	}

	public interface IFBPropertyStore
	{
		string get_PropertyAsString(string Name);
		bool get_PropertyAsBoolean(string Name);
	}

	public interface IFBCustomActionEvent
	{
		void set_ParameterValues(string Name, string Value);
	}

	public interface IFBCustomActionEvents
	{
		IFBCustomActionEvent get_ActionEventsByName(string Name);
	}

	public interface IFBCustomActionValidateContext
	{
		IFBPropertyStore Properties { get; }
		void SendValidationErrorMessage(string PropertyName, string Message);
	}

	public interface IFBCustomActionExecuteContext
	{
		IFBPropertyStore Properties { get; }
		void SendLogMessage(string Message);
		bool TryExpandExpression(string Name, string Expression, bool Required, ref string Result);
		IFBCustomActionEvents ActionEvents();
		bool ExecuteEvent(string Name);
	}

	public interface IFBCustomAction
	{
		bool OnExecute(IFBCustomActionExecuteContext Context);
		bool OnValidate(IFBCustomActionValidateContext Context);
		bool SupportsAbort();
		void AbortAction(IFBCustomActionExecuteContext Context);
	}

	public interface IFBCustomExecuteAction
	{
		bool OnValidate(IFBCustomActionValidateContext Context);
		string GetExecutablePath(IFBCustomActionExecuteContext Context);
		string GetStartDir(IFBCustomActionExecuteContext Context);
		bool GetCommandLine(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine);
		bool BeforeExecute(IFBCustomActionExecuteContext Context, IFBCommandLineBuilder CommandLine, ref bool RedirectStdOut, ref bool RedirectStdErr, ref bool LiveCapture, ref bool HideWindow, ref bool WaitForCompletion);
		void OnStdOut(IFBCustomActionExecuteContext Context, string Data);
		void OnStdErr(IFBCustomActionExecuteContext Context, string Data);
		bool OnInterpretResult(IFBCustomActionExecuteContext Context, int iRes);
		bool OnSuccess(IFBCustomActionExecuteContext Context, int iRes);
		bool OnFailure(IFBCustomActionExecuteContext Context, int iRes);
	}
}
