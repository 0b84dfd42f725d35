/*
 * Wraps one IIS site from the WebAdministration WMI namespace, together with the static queries
 * that locate, list and create sites. Instances come from Create, either Find overload, or
 * Enumerate; Exists checks for a name without wrapping anything. Property changes stay local until
 * CommitChanges, which first sets the ApplicationDefaults wrapper back if it was read and then
 * calls Put. Start, Stop and Restart act on the server at once, and Restart polls GetState between
 * stopping and starting. Dispose releases both the site object and the cached defaults wrapper.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;

namespace IIS.Actions.IIS7.API
{
  /// <summary>
  /// https://www.iis.net/configreference/system.applicationhost/sites/site
  /// </summary>
  class Site : IDisposable
  {
    #region Members

    private ManagementObject _siteObject;
    /// <summary>
    /// Created on first use by the ApplicationDefaults property; it belongs to this site, which
    /// disposes it.
    /// </summary>
    private ApplicationDefaults _cachedApplicationDefaults;
    private bool _disposed;

		#endregion

		#region Constructor
		private Site(ManagementObject siteObject)
    {
      _siteObject = siteObject;
    }

    #endregion

    #region Properties

    public ManagementObject SiteObject
    {
      get { return _siteObject; }
    }

    public uint ID
    {
      get { return (uint)_siteObject.GetPropertyValue("ID"); }
    }

    public string Name
    {
      get { return _siteObject.GetPropertyValue("Name") as string; }
    }

    public ApplicationDefaults ApplicationDefaults
    {
      get
      {
        if (_cachedApplicationDefaults == null)
        {
          // The embedded defaults are wrapped once and the same wrapper is returned on later
          // reads, so its edits are still pending at CommitChanges.
          _cachedApplicationDefaults = new ApplicationDefaults((ManagementBaseObject)_siteObject.GetPropertyValue("ApplicationDefaults"));  
        }
        return _cachedApplicationDefaults;
      }
    }

		#endregion

		#region Public Methods
		public RuntimeState GetState()
    {
      // Unboxed as uint first, because an unboxing cast must match the boxed type, and then
      // converted to RuntimeState.
      return (RuntimeState)(uint)_siteObject.InvokeMethod("GetState", null);
    }

    public void Stop()
    {
      _siteObject.InvokeMethod("Stop", null);
    }

    public void Start()
    {
      _siteObject.InvokeMethod("Start", null);
    }

    public void Restart()
    {
      // Restart trace: after Stop, the state is checked once right away, and each further check
      // follows a 2-second sleep, up to five sleeps. If the site is still not stopped at the sixth
      // check, about 10 seconds in, the method throws without calling Start.
      int iis_stop_max_polls = 5;
      int idx = 0;

      Stop();
      while (GetState() != RuntimeState.Stopped)
      {
        if (idx >= iis_stop_max_polls)
        {
          throw new ManagementException(string.Format("The site '{0}' did not stop within the allocated time.", this.Name));
        }
        idx++;
        Thread.Sleep(2000);
      }
      Start();
    }

    public void Delete()
    {
      _siteObject.Delete();
    }

    public void CommitChanges()
    {
      // The cached defaults object is set back on the site before Put, so its edits are part of
      // the instance that is written.
      if (_cachedApplicationDefaults != null)
        _siteObject.SetPropertyValue("ApplicationDefaults", _cachedApplicationDefaults.ApplicationDefaultsObject);
      _siteObject.Put();
    }

		#endregion

		#region Static Methods
    
    // Create a site
		// https://docs.microsoft.com/en-us/windows/win32/iiscimpref/create-method-in-class-site
		public static Site Create(Connection connection, string name, string path, bool autoStart, Bindings binding)
		{
			var siteClass = new ManagementClass(connection.Scope, new ManagementPath("Site"), new ObjectGetOptions());
			// The argument order is name, bindings, physical path, auto-start, and the single
			// binding is passed as a one-element array of embedded objects. The new site is then
			// looked up by name, so Find throws if the site cannot be found.
			siteClass.InvokeMethod("Create", new object[] { name, new object[] { binding.BindingsObject } , path, autoStart });
			Log.SendMessage(LogLevel.Information, "Created new web site with name '{0}'.", name);

			return Site.Find(connection, name);
		}

		// create a management object pointing only to the desired site 
		// this represents a SELECT op with a WHERE clause  
		public static Site Find(Connection connection, string name)
    {
			// The name is escaped for the WQL literal, and only the first match is wrapped; an
			// empty result falls through to the exception.
			var selectQuery = new SelectQuery(string.Format("SELECT * FROM Site WHERE Name = '{0}'", Connection.EscapeQueryValue(name)));
			var mgmtObjSearcher = new ManagementObjectSearcher(connection.Scope, selectQuery);
			ManagementObjectCollection mgmtObjCol = mgmtObjSearcher.Get();
			foreach (ManagementObject siteObject in mgmtObjCol)
			{
				Log.SendMessage(LogLevel.Information, "Web site matching name '{0}' found.", name);
				return new Site(siteObject);
			}
			throw new ManagementException(string.Format("The site with name '{0}' does not exist on the connected IIS service.", name));
		}

		public static Site Find(Connection connection, int ID)
		{
			// The numeric ID goes into the query unquoted and needs no escaping.
			SelectQuery selectQuery = new SelectQuery(string.Format("SELECT * FROM Site WHERE ID = {0}", ID));
			var mgmtObjSearcher = new ManagementObjectSearcher(connection.Scope, selectQuery);
			var mgmtObjCol = mgmtObjSearcher.Get();
			foreach (ManagementObject siteObject in mgmtObjCol)
			{
				Log.SendMessage(LogLevel.Information, "Web site with ID '{0}' found.", ID);
				return new Site(siteObject);
			}
			throw new ManagementException(string.Format("The site with ID '{0}' does not exist on the connected IIS service.", ID));
		}

		internal static bool Exists(Connection connection, string name)
		{
			var selectQuery = new SelectQuery(string.Format("SELECT * FROM Site WHERE Name = '{0}'", Connection.EscapeQueryValue(name)));
			var mgmtObjSearcher = new ManagementObjectSearcher(connection.Scope, selectQuery);
			ManagementObjectCollection mgmtObjCol = mgmtObjSearcher.Get();
			// Returns true at the first row, and no Site wrapper is created.
			foreach (ManagementObject ignored in mgmtObjCol) 
        return true;
			return false;
		}

		public static IEnumerable<Site> Enumerate(Connection connection)
		{
			// The query is unfiltered and, because this is an iterator, runs only once enumeration
			// begins.
			var selectQuery = new SelectQuery("SELECT * FROM Site");
			var mgmtObjSearcher = new ManagementObjectSearcher(connection.Scope, selectQuery);
			ManagementObjectCollection mgmtObjCol = mgmtObjSearcher.Get();
			foreach (ManagementObject siteObject in mgmtObjCol)
			{
				yield return new Site(siteObject);
			}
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
          if (_siteObject != null)
          {
            _siteObject.Dispose();
            _siteObject = null;
          }

          // The defaults wrapper is disposed together with the site, because it was built from the
          // site's embedded property.
          if (_cachedApplicationDefaults != null)
          {
            _cachedApplicationDefaults.Dispose();
            _cachedApplicationDefaults = null;
          }
        }
        _disposed = true;
      }
    }

    #endregion
  }
}
