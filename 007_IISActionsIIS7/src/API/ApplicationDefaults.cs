/*
 * Wraps a site's embedded applicationDefaults object, exposing its pool and protocol settings for
 * reading and writing in memory. It has no Put of its own: Site sets this object back on itself in
 * CommitChanges, so edits reach the server only through the owning Site. Dispose releases the
 * embedded object and clears the reference.
 */
using System;
using System.Management;

namespace IIS.Actions.IIS7.API
{
  /// <summary>
  /// https://www.iis.net/configreference/system.applicationhost/sites/sitedefaults/applicationdefaults
  /// </summary>
  class ApplicationDefaults : IDisposable
  {
    private ManagementBaseObject _applicationDefaultsObject;
    private bool _disposed;

    #region Constructor

    /// <summary>
    /// Internal, so it is built only inside the assembly from an embedded property value, as the
    /// Site wrapper does.
    /// </summary>
    internal ApplicationDefaults(ManagementBaseObject applicationDefaultsObject)
    {
      _applicationDefaultsObject = applicationDefaultsObject;
    }

    #endregion

    #region Properties

    public ManagementBaseObject ApplicationDefaultsObject
    {
      get { return _applicationDefaultsObject; }
    }
    
    public string ApplicationPool
    {
      get { return _applicationDefaultsObject.GetPropertyValue("ApplicationPool") as string; }
      set { _applicationDefaultsObject.SetPropertyValue("ApplicationPool", value); }
    }

    public string EnabledProtocols
    {
      get { return _applicationDefaultsObject.GetPropertyValue("EnabledProtocols") as string; }
      set { _applicationDefaultsObject.SetPropertyValue("EnabledProtocols", value); }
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
        if (disposing && _applicationDefaultsObject != null)
        {
          _applicationDefaultsObject.Dispose();
        }

        _applicationDefaultsObject = null;
        _disposed = true;
      }
    }

    #endregion
  }

}
