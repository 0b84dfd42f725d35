/*
 * Wraps a single IIS VirtualDirectory WMI instance, which is found, listed or created through a
 * Connection's management scope. The static methods run WQL queries filtered by site name and
 * path, or call the class's static WMI Create method and then look the new entry up again.
 * Property setters change only the local copy of the WMI object; CommitChanges writes it back with
 * Put, so callers set values first and commit afterwards. Each wrapper owns its ManagementObject
 * and releases it on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace IIS.Actions.IIS7.API
{
  class VirtualDirectory
    : IDisposable
  {
    /// <summary>
    /// Set once by the constructor and nulled by Dispose, after which every property and method
    /// throws NullReferenceException.
    /// </summary>
    private ManagementObject _virtualDirectoryObject = null;
    private bool _disposed = false;

    /// <summary>
    /// Private so that instances come only from Find, Enumerate or Create, each of which wraps an
    /// object returned by a WMI query.
    /// </summary>
    private VirtualDirectory(ManagementObject virtualDirectoryObject)
    {
      this._virtualDirectoryObject = virtualDirectoryObject;
    }


    public ManagementObject VirtualDirectoryObject
    {
      get { return this._virtualDirectoryObject; }
    }

    public bool AllowSubDirConfig
    {
      // The unboxing cast throws if the WMI property is null or not a boolean.
      get { return (bool)this._virtualDirectoryObject.GetPropertyValue("AllowSubDirConfig"); }
      set { this._virtualDirectoryObject.SetPropertyValue("AllowSubDirConfig", value); }
    }

    public string ApplicationPath
    {
      get { return this._virtualDirectoryObject.GetPropertyValue("ApplicationPath") as string; }
    }

    public string Path
    {
      get { return this._virtualDirectoryObject.GetPropertyValue("Path") as string; }
    }

    public string PhysicalPath
    {
      get { return this._virtualDirectoryObject.GetPropertyValue("PhysicalPath") as string; }
      set { this._virtualDirectoryObject.SetPropertyValue("PhysicalPath", value); }
    }

    public string SiteName
    {
      get { return this._virtualDirectoryObject.GetPropertyValue("SiteName") as string; }
    }


    public void Delete()
    {
      // Removes the instance on the server at once, so no CommitChanges call is needed.
      this._virtualDirectoryObject.Delete();
    }

    public void CommitChanges()
    {
      this._virtualDirectoryObject.Put();
    }


    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!this._disposed)
      {
        if (disposing && this._virtualDirectoryObject != null)
        {
          this._virtualDirectoryObject.Dispose();
          this._virtualDirectoryObject = null;
        }

        this._disposed = true;
      }
    }


    public static VirtualDirectory Find(Connection connection, string siteName, string path)
    {
      // Both values go through Connection.EscapeQueryValue before they are placed inside the
      // quoted WQL literals.
      SelectQuery query = new SelectQuery(string.Format("SELECT * FROM VirtualDirectory WHERE SiteName = '{0}' AND Path = '{1}'", Connection.EscapeQueryValue(siteName), Connection.EscapeQueryValue(path)));
      ManagementObjectSearcher searcher = new ManagementObjectSearcher(connection.Scope, query);
      ManagementObjectCollection result = searcher.Get();
      // Only the first match is wrapped and returned. If the query yields nothing, the loop falls
      // through to the exception, so callers never get null.
      foreach (ManagementObject item in result)
      {
        Log.SendMessage(LogLevel.Information, "Virtual directory with path '{0}' found.", path);
        return new VirtualDirectory(item);
      }

      throw new ManagementException(string.Format("The virtual directory with path '{0}' that belongs to site '{1}' does not exist on the connected IIS service.", path, siteName));
    }

    /// <summary>
    /// This is a lazy iterator: the query runs only when enumeration starts, and each yielded
    /// wrapper owns its ManagementObject.
    /// </summary>
    public static IEnumerable<VirtualDirectory> Enumerate(Connection connection, string siteName)
    {
      SelectQuery query = new SelectQuery(string.Format("SELECT * FROM VirtualDirectory WHERE SiteName = '{0}'", Connection.EscapeQueryValue(siteName)));
      ManagementObjectSearcher searcher = new ManagementObjectSearcher(connection.Scope, query);
      ManagementObjectCollection result = searcher.Get();
      foreach (ManagementObject item in result)
      {
        yield return new VirtualDirectory(item);
      }
    }

    public static VirtualDirectory Create(Connection connection, string siteName, string virtualDirectoryPath, string applicationPath, string physicalPath)
    {
      ManagementClass managementClass = new ManagementClass(connection.Scope, new ManagementPath("VirtualDirectory"), new ObjectGetOptions());
      // The object array is positional and follows the order of the WMI Create method's
      // parameters: directory path, application path, physical path, site name.
      managementClass.InvokeMethod("Create", new object[]{virtualDirectoryPath, applicationPath, physicalPath, siteName});
      Log.SendMessage(LogLevel.Information, "Created new virtual directory for path '{0}'.", virtualDirectoryPath);
      // The return value of InvokeMethod is ignored, so the new entry is fetched by a fresh query.
      // If it cannot be found, Find throws ManagementException.
      return Find(connection, siteName, virtualDirectoryPath);
    }
  }
}
