/*
 * Wraps a ManagementBaseObject that holds virtual directory default values and exposes three of
 * its properties for reading and writing. It has no Put or CommitChanges, so setters change only
 * this in-memory object, and Dispose releases it.
 */
using System;
using System.Management;

namespace IIS.Actions.IIS7.API
{
  class VirtualDirectoryDefaults
    : IDisposable
  {
    private ManagementBaseObject _virtualDirectoryDefaultsObject = null;
    private bool _disposed = false;


    /// <summary>
    /// Internal, so the wrapped object is supplied by other code in this assembly; the wrapper
    /// takes ownership and disposes it.
    /// </summary>
    internal VirtualDirectoryDefaults(ManagementBaseObject virtualDirectoryDefaultsObject)
    {
      this._virtualDirectoryDefaultsObject = virtualDirectoryDefaultsObject;
    }


    public ManagementBaseObject VirtualDirectoryDefaultsObject
    {
      get { return this._virtualDirectoryDefaultsObject; }
    }

    public bool AllowSubDirConfig
    {
      // Throws if the property is null, because the value is unboxed straight to bool.
      get { return (bool)this._virtualDirectoryDefaultsObject.GetPropertyValue("AllowSubDirConfig"); }
      set { this._virtualDirectoryDefaultsObject.SetPropertyValue("AllowSubDirConfig", value); }
    }

    public string Path
    {
      get { return this._virtualDirectoryDefaultsObject.GetPropertyValue("Path") as string; }
      set { this._virtualDirectoryDefaultsObject.SetPropertyValue("Path", value); }
    }

    public string PhysicalPath
    {
      get { return this._virtualDirectoryDefaultsObject.GetPropertyValue("PhysicalPath") as string; }
      set { this._virtualDirectoryDefaultsObject.SetPropertyValue("PhysicalPath", value); }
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
        if (disposing && this._virtualDirectoryDefaultsObject != null)
        {
          this._virtualDirectoryDefaultsObject.Dispose();
          this._virtualDirectoryDefaultsObject = null;
        }

        this._disposed = true;
      }
    }
  }
}
