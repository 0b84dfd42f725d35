/*
 * Wraps one IIS application pool instance from the WebAdministration WMI namespace. Instances come
 * from Enumerate, Find or Create; Create invokes the WMI class method and then reads the pool back
 * with Find. Property setters change only the in-memory object until CommitChanges calls Put.
 * Start, Stop and Recycle invoke WMI methods that act on the server immediately. Find and Create
 * write informational messages through Log.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace IIS.Actions.IIS7.API
{
  /// <summary>
  /// https://www.iis.net/configreference/system.applicationhost/applicationpools/add
  /// </summary>
  class ApplicationPool : IDisposable
  {
		#region Members

    private ManagementObject _applicationPoolObject;
		private bool _disposed;

		#endregion

		#region Constructor

		private ApplicationPool(ManagementObject applicationPoolObject)
		{
			_applicationPoolObject = applicationPoolObject;
		}

    #endregion

    #region Properties

    public ManagementObject ApplicationPoolObject
    {
      get { return _applicationPoolObject; }
    }

    public string Name
    {
      get { return _applicationPoolObject.GetPropertyValue("Name") as string; }
    }

    public RuntimeState GetState()
    {
      // The WMI method's result is boxed, and an unboxing cast must match the boxed type, so it is
      // unboxed as uint first and only then converted to RuntimeState.
      return (RuntimeState)(uint)_applicationPoolObject.InvokeMethod("GetState", null);
    }

    public PipelineMode PipelineMode
    {
      // The pipeline mode is stored as an integer; the getter unboxes it as int and the setter
      // writes the enum's int value, so both directions use the same numbers.
      get { return (PipelineMode)(int)_applicationPoolObject.GetPropertyValue("ManagedPipelineMode"); }
      set { _applicationPoolObject.SetPropertyValue("ManagedPipelineMode", (int)value); }
    }

    public string FrameworkVersion
    {
      get { return _applicationPoolObject.GetPropertyValue("ManagedRuntimeVersion") as string; }
      set { _applicationPoolObject.SetPropertyValue("ManagedRuntimeVersion", value); }
    }

    public Boolean Enable32BitAppOnWin64
    {
      get { return (bool)_applicationPoolObject.GetPropertyValue("Enable32BitAppOnWin64"); }
      set { _applicationPoolObject.SetPropertyValue("Enable32BitAppOnWin64", value); }
    }

    #endregion

    #region IApplicationPool Members

    /// <summary>
    /// Start, Stop and Recycle take effect on the server at once; they do not depend on
    /// CommitChanges.
    /// </summary>
    public void Start()
    {
      _applicationPoolObject.InvokeMethod("Start", null);
    }

    public void Stop()
    {
      _applicationPoolObject.InvokeMethod("Stop", null);
    }

    public void Recycle()
    {
      _applicationPoolObject.InvokeMethod("Recycle", null);
    }

    public void Delete()
    {
      _applicationPoolObject.Delete();
    }

    /// <summary>
    /// Writes pending property changes, such as PipelineMode, FrameworkVersion and
    /// Enable32BitAppOnWin64, to the server.
    /// </summary>
    public void CommitChanges()
    {
      _applicationPoolObject.Put();
    }

    #endregion

    #region IDisposable Pattern Implementation

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!this._disposed)
      {
        if (disposing)
        {
          if (_applicationPoolObject != null)
          {
            _applicationPoolObject.Dispose();
          }                    
        }
        // Cleared on the first Dispose call, so later member access fails instead of reaching a
        // released object.
        _applicationPoolObject = null;
        _disposed = true;
      }
    }

    #endregion

    #region IApplicationPool Static Members

		public static IEnumerable<ApplicationPool> Enumerate(Connection connection)
		{
			// The query is unfiltered and, because this is an iterator, runs only once enumeration
			// begins.
			var selectQuery = new SelectQuery("SELECT * FROM ApplicationPool");
			var mgmtObjSearcher = new ManagementObjectSearcher(connection.Scope, selectQuery);
			ManagementObjectCollection mgmtObjCol = mgmtObjSearcher.Get();
			foreach (ManagementObject applicationPoolObject in mgmtObjCol)
			{
				yield return new ApplicationPool(applicationPoolObject); 
			}
		}

		// create a management object pointing only to the desired application pool 
		// this represents a SELECT op with a WHERE clause  
		public static ApplicationPool Find(Connection connection, string name)
		{
			var selectQuery = new SelectQuery(string.Format("SELECT * FROM ApplicationPool WHERE Name = '{0}'", Connection.EscapeQueryValue(name)));
			var mgmtObjSearcher = new ManagementObjectSearcher(connection.Scope, selectQuery);
			ManagementObjectCollection mgmtObjCol = mgmtObjSearcher.Get();
			// Returns the first match; an empty result falls through to the exception.
			foreach (ManagementObject applicationPoolObject in mgmtObjCol)
			{
				Log.SendMessage(LogLevel.Information, "Application pool with name '{0}' found.", name);
				return new ApplicationPool(applicationPoolObject);
			}
			throw new ManagementException(string.Format("The application pool with name '{0}' does not exist on the connected IIS service.", name));
		}

		public static ApplicationPool Create(Connection connection, string name, bool autoStart)
		{
			ManagementClass compClass = new ManagementClass(connection.Scope, new ManagementPath(@"ApplicationPool"), new ObjectGetOptions());
			// The arguments are the pool name and whether it starts automatically. The return
			// value is ignored, and the pool is read back with Find, which throws if it is absent.
			compClass.InvokeMethod("Create", new object[] { name, autoStart });
			Log.SendMessage(LogLevel.Information, "Created new application pool with name '{0}'.", name);

			return ApplicationPool.Find(connection, name);
		}

    #endregion
  }
}
