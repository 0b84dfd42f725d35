// Stand-in for the host's plug-in interfaces (RentaRel.CustomActionApi.Interop), as the plug-ins call them.
namespace RentaRel.CustomActionApi.Interop
{
	/// <summary>One level with every name the plug-ins write for it; the runner prints the level.</summary>
	public enum StatusType
	{
		Information = 0, msgInformation = 0, statusInfo = 0, isfInfo = 0, isrcInfo = 0, stNor = 0,
		Warning = 1, msgWarning = 1, statusWarning = 1, isfWarning = 1, stV = 1,
		Error = 2, error = 2, isfError = 2, isrcError = 2, stErr = 2,
		Success = 3, success = 3, msgSuccess = 3, statusSuccess = 3
	}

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

	/// <summary>The same store under the name ATCommon.cs uses.</summary>
	public interface IPropertiesObject : IPropertyStore { }

	public interface IOptionsObject
	{
		IPropertiesObject Properties { get; }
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
		IPropertiesObject Properties { get; }
		string ExpandExpression(string Expression, bool Required);
		void SendValidationErrorMessage(string PropertyName, string Message);
	}

	public interface ICustomActionExecuteContext
	{
		IPropertiesObject Properties { get; }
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
