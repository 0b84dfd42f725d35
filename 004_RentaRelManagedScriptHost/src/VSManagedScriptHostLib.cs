/*
 * Declares the IUnknown-based COM interfaces shared between the native host and the managed script
 * host, each pinned by an explicit GUID. A host calls IVSScriptEngine.ExecuteScript with a
 * parameter collection, an output callback and a terminate handle. Parameter values may include
 * IVSScriptVariablesAccess and IVSTriggerFilesAccess objects, which ScriptObjects wraps for
 * scripts. ScriptConstantList implements IVSScriptConstantList. Members marshalled with
 * UnmanagedType.Struct travel as VARIANTs. Because these interfaces are bound by vtable position,
 * member order, signatures and GUIDs must stay as they are for native code built against them.
 */
namespace RentaRel.ManagedScriptHost {
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// Also derives from IEnumerable, so the collection can be enumerated from managed code.
    /// </summary>
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    [System.Runtime.InteropServices.GuidAttribute("BE4B10E8-617B-4e5a-B82B-866384FB7607")]
    public interface IVSScriptParamCollection : System.Collections.IEnumerable {
        /// <summary>
        /// Add and RemoveByName together let ScriptObjects swap a raw value for a wrapper under the
        /// same name.
        /// </summary>
        IVSScriptParam Add(System.String name, [MarshalAs(UnmanagedType.Struct)] System.Object paramvalue);
        
        void Remove(IVSScriptParam param);
        
        void RemoveByName(System.String name);
        
        System.Int32 GetCount();
        
        void Clear();
        
        [return: MarshalAs(UnmanagedType.Struct)]
        System.Object GetParameterValue(System.String name);
        
        /// <summary>
        /// TryWrapFBTriggerFiles and TryWrapFBVariables call this before reading a value, so absent
        /// names are skipped without reading.
        /// </summary>
        System.Boolean Contains(System.String name);
    }
    
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    [System.Runtime.InteropServices.GuidAttribute("0568E87B-D44C-476b-B381-7D04938D14DF")]
    public interface IVSScriptParam {
        System.String Name { get; set; }

        System.Object ParamValue { get; set; }

    }
    
    /// <summary>
    /// Output channel with one call per line or progress record; the engine's callers pass it in
    /// through ExecuteScript.
    /// </summary>
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    [System.Runtime.InteropServices.GuidAttribute("5A36FE8E-B014-4c3d-8E1A-06A9878D1A2A")]
    public interface IVSScriptCallback {
        
        void WriteProgress(System.String Activity, System.String CurrentOperation, System.Int32 PercentComplete, System.Int32 RecordType, System.Int32 SecondsRemaining, System.String StatusDescription);
        
        void WriteDebugLine(System.String value);
        
        void WriteErrorLine(System.String value);
        
        void WriteLine(System.String value);
        
        void WriteVerboseLine(System.String value);
        
        void WriteWarningLine(System.String value);
    }
    
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    [System.Runtime.InteropServices.GuidAttribute("1A8F121B-28E2-4aa7-A719-82B1DA8DABC6")]
    public interface IVSScriptEngine {
        
        /// <summary>
        /// TerminateEvent crosses the boundary as a pointer-sized native integer, so its width
        /// follows the process bitness.
        /// </summary>
        System.Boolean ExecuteScript(System.String Script, IVSScriptParamCollection Params, IVSScriptCallback Callback, [MarshalAs(UnmanagedType.SysInt)] System.IntPtr TerminateEvent);
        
        /// <summary>
        /// Returns the list that the native side fills through Clear and AddConstant.
        /// </summary>
        IVSScriptConstantList GetConstantList();
        
        void SetLibraryPath(System.String LibraryPath);
    }
    
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    [System.Runtime.InteropServices.GuidAttribute("00137A7C-4483-48fe-93D3-410A4CD4B2D2")]
    public interface IVSScriptConstantList {
        
        void Clear();
        
        void AddConstant(System.String Name, [MarshalAs(UnmanagedType.Struct)] System.Object Value);
    }
    
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    [System.Runtime.InteropServices.GuidAttribute("7AAC9DD6-CB83-45C5-927B-5A1A8A7E7FA1")]
    public interface IVSScriptVariablesAccess {
        
        /// <summary>
        /// Values cross as VARIANTs in both directions; VariablesWrapper's indexer uses this setter
        /// and GetVariable directly.
        /// </summary>
        void SetVariable(System.String Name, [MarshalAs(UnmanagedType.Struct)] System.Object NewValue);
        
        [return: MarshalAs(UnmanagedType.Struct)]
        System.Object GetVariable(System.String Name);
        
        /// <summary>
        /// Returns every variable name in one string separated by line breaks, which
        /// VariablesWrapper splits into an array.
        /// </summary>
        System.String GetVariableList();
    }
    
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    [System.Runtime.InteropServices.GuidAttribute("7FE33C05-0819-4c37-BC1A-89A4F0A2A1D1")]
    public interface IVSTriggerFileAccess {
        
        /// <summary>
        /// Each getter returns one field of a single trigger file entry, and TriggerFileWrapper
        /// calls it afresh on every property read.
        /// </summary>
        System.String GetFileName();
        
        System.String GetVersion();
        
        System.String GetAction();
        
        System.String GetUserName();
        
        System.String GetComment();
        
        System.String ToString();
    }
    
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    [System.Runtime.InteropServices.GuidAttribute("E544F81F-7843-40dc-AF10-F756D2C02908")]
    public interface IVSTriggerFilesAccess {
        
        System.Int32 GetCount();
        
        System.String GetFileName();
        
        System.String GetTriggerName();
        
        /// <summary>
        /// TriggerFilesWrapper.Items maps a null result here to a null wrapper.
        /// </summary>
        IVSTriggerFileAccess GetItem(System.Int32 index);
        
        System.String ToString();
    }
}
