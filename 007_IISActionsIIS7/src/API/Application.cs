/*
 * Wraps one IIS application instance from the WebAdministration WMI namespace; callers obtain it
 * through Enumerate, Find or Create, because the constructor is private. Property getters read the
 * wrapped ManagementObject. Setters change it only in memory until CommitChanges writes it back
 * with Put, after first copying back any VirtualDirectoryDefaults wrapper that was read. Queries
 * escape the site name and path through Connection.EscapeQueryValue before placing them in WQL
 * string literals. After Dispose the wrapped object is null, so the properties can no longer be
 * used.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace IIS.Actions.IIS7.API
{
  /// <summary>
  /// https://www.iis.net/configreference/system.applicationhost/sites/site/application
  /// </summary>
  class Application : IDisposable
  {
        #region Members

        /// <summary>
        /// Null after Dispose; every property and method dereferences it.
        /// </summary>
        private ManagementObject _applicationObject;
    /// <summary>
    /// Created on the first read of VirtualDirectoryDefaults and reused afterwards, so edits made
    /// through it accumulate until CommitChanges sets it back on the application.
    /// </summary>
    private VirtualDirectoryDefaults _cachedVirtualDirectoryDefaults;
    private bool _disposed;

    #endregion

    #region Constructor

    private Application(ManagementObject applicationObject)
    {
      _applicationObject = applicationObject;
    }

    #endregion

    #region Properties
    
    public ManagementObject ApplicationObject
    {
      get { return _applicationObject; }
    }
    
    public VirtualDirectoryDefaults VirtualDirectoryDefaults
    {
      get
      {
        if (_cachedVirtualDirectoryDefaults == null)
        {
          // The embedded object is wrapped only once; later reads return the same wrapper instead
          // of rereading the property.
          _cachedVirtualDirectoryDefaults = new VirtualDirectoryDefaults((ManagementBaseObject)_applicationObject.GetPropertyValue("VirtualDirectoryDefaults"));
        }
        return _cachedVirtualDirectoryDefaults;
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
      // This guard makes repeated Dispose calls harmless.
      if (!_disposed)
      {
        if (disposing)
        {
          if (_applicationObject != null)
          {
            _applicationObject.Dispose();
            _applicationObject = null;
          }
        }
        _disposed = true;
      }
    }

    #endregion

    public string ApplicationPool
    {
      get { return _applicationObject.GetPropertyValue("ApplicationPool") as string; }
      set { _applicationObject.SetPropertyValue("ApplicationPool", value); }
    }

    public string EnabledProtocols
    {
      get { return _applicationObject.GetPropertyValue("EnabledProtocols") as string; }
      set { _applicationObject.SetPropertyValue("EnabledProtocols", value); }
    }

    public string Path
    {
      get { return _applicationObject.GetPropertyValue("Path") as string; }
    }

    public string SiteName
    {
      get { return _applicationObject.GetPropertyValue("SiteName") as string; }
    }

    /// <summary>
    /// Property setters change only the local copy; nothing reaches the server until Put runs here.
    /// Edits made through VirtualDirectoryDefaults are set back on the application first.
    /// </summary>
    public void CommitChanges()
    {
      if (_cachedVirtualDirectoryDefaults != null)
        _applicationObject.SetPropertyValue("VirtualDirectoryDefaults", _cachedVirtualDirectoryDefaults.VirtualDirectoryDefaultsObject);
      _applicationObject.Put();
    }

    public void Delete()
    {
      _applicationObject.Delete();
    }

    public static IEnumerable<Application> Enumerate(Connection connection, string siteName)
    {
      // Because this method is an iterator, the query does not reach the server until the caller
      // starts enumerating. A site with no applications yields an empty sequence.
      var selectQuery = new SelectQuery(string.Format("SELECT * FROM Application WHERE SiteName = '{0}'", Connection.EscapeQueryValue(siteName)));
      var mgmtObjSearcher = new ManagementObjectSearcher(connection.Scope, selectQuery);
      ManagementObjectCollection mgmtObjCol = mgmtObjSearcher.Get();
      foreach (ManagementObject applicationObject in mgmtObjCol)
      {
        yield return new Application(applicationObject);
      }
    }

    public static Application Find(Connection connection, string siteName, string path)
    {
      var selectQuery = new SelectQuery(string.Format("SELECT * FROM Application WHERE SiteName = '{0}' AND Path = '{1}'", Connection.EscapeQueryValue(siteName), Connection.EscapeQueryValue(path)));
      var mgmtObjSearcher = new ManagementObjectSearcher(connection.Scope, selectQuery);
      ManagementObjectCollection mgmtObjCol = mgmtObjSearcher.Get();
      // Only the first match is wrapped; if the query returns nothing, the loop falls through to
      // the exception.
      foreach (ManagementObject applicationObject in mgmtObjCol)
      {
        return new Application(applicationObject);
      }
      throw new ManagementException(string.Format("The application with path '{0}' that belongs to site '{1}' does not exist on the connected IIS service.", path, siteName));
    }

    public static Application Create(Connection connection, string siteName, string applicationPath, string physicalPath)
    {
      var compClass = new ManagementClass(connection.Scope, new ManagementPath("Application"), new ObjectGetOptions());
      // The arguments follow the order of the WMI Create method: application path, site name,
      // physical path. The call's return value is ignored, and the new application is read back
      // with Find, which throws if it cannot be located.
      compClass.InvokeMethod("Create", new object[] { applicationPath, siteName, physicalPath });

      return Application.Find(connection, siteName, applicationPath);
    }
  }
}
