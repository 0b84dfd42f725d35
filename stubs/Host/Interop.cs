// Stand-in for the host's plug-in interfaces (RentaRel.CustomActionApi.Interop), as the plug-ins call them.
namespace RentaRel.CustomActionApi.Interop
{
	/// <summary>The level of a log line; the runner prints it.</summary>
	public enum StatusType { Information, Warning, Error, Success }

	public interface IStringsObject
	{
		int Count { get; }
		string get_Strings(int Index);
	}

	public interface IPropertyStore
	{
		string get_PropertyAsString(string Name);
		bool get_PropertyAsBoolean(string Name);
		int get_PropertyAsInteger(string Name);
		double get_PropertyAsDouble(string Name);
		IStringsObject get_PropertyAsStrings(string Name);
	}

	public interface IOptionsObject
	{
		IPropertyStore Properties { get; }
	}

	public interface ICustomActionEvent
	{
		void set_ParameterValues(string Name, string Value);
	}

	public interface ICustomActionEvents
	{
		ICustomActionEvent get_ActionEventsByName(string Name);
	}

	public interface ICustomActionValidateContext
	{
		IPropertyStore Properties { get; }
		string ExpandExpression(string Expression, bool Required);
		void SendValidationErrorMessage(string PropertyName, string Message);
	}

	public interface ICustomActionExecuteContext
	{
		IPropertyStore Properties { get; }
		bool IsStopSignalled { get; }
		void SendLogMessage(string Message, StatusType Status);
		string ExpandExpression(string Expression, bool Required);
		bool TryExpandExpression(string Name, string Expression, bool Required, ref string Result);
		void SetVariable(string Name, object Value);
		string DecryptString(string Value);
		IOptionsObject GetOptionsObject(string Category, string Name);
		ICustomActionEvents ActionEvents();
		bool ExecuteEvent(string Name);
	}

	public interface ICustomAction
	{
		bool OnExecute(ICustomActionExecuteContext Context);
		bool OnValidate(ICustomActionValidateContext Context);
		bool SupportsAbort();
		void AbortAction(ICustomActionExecuteContext Context);
	}
}
