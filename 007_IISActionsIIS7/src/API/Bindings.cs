/*
 * Builds a site binding element in memory. Address, port and host header are joined into the
 * BindingInformation string, and a default is filled in for any part that is left out. Site.Create
 * passes the resulting BindingsObject inside the site's binding list.
 */
using System;
using System.Management;

namespace IIS.Actions.IIS7.API
{
  /// <summary>
  /// https://www.iis.net/configreference/system.applicationhost/sites/site/bindings
  /// </summary>
  class Bindings : IDisposable
  {
    private ManagementObject _bindingsObject;
    private bool _disposed;

    #region Constructor

    public Bindings(ManagementObject bindingsObject)
    {
      _bindingsObject = bindingsObject;
    }

    #endregion
    
    #region Properties

    public ManagementObject BindingsObject
    {
      get { return _bindingsObject; }
    }

    public string BindingInformation
    {
      get { return _bindingsObject.GetPropertyValue("BindingInformation") as string; }
    }

    public string Protocol
    {
      get { return _bindingsObject.GetPropertyValue("Protocol") as string; }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Create new bindings object used in WMI
    /// </summary>
    public static Bindings Create(Connection connection, string address, int? port, string hostHeader, string protocol)
    {
      // Missing parts default to all addresses, port 80, no host header and HTTP. With every
      // argument null, the binding information becomes "*:80:"; with only port 8080 given, it
      // becomes "*:8080:".
      address = string.IsNullOrEmpty(address) ? "*" : address;
      port = port.HasValue ? port.Value : 80;
      // Null becomes empty, and an empty host header is kept as it is, which leaves a trailing
      // colon in the binding string.
      hostHeader = hostHeader ?? string.Empty;
      protocol = string.IsNullOrEmpty(protocol) ? "HTTP" : protocol;

      var bindingClass = new ManagementClass(connection.Scope, new ManagementPath(@"BindingElement"), new ObjectGetOptions());
      // CreateInstance makes an unsaved local instance; nothing is written to the server here.
      var bindingObject = bindingClass.CreateInstance();
      bindingObject.SetPropertyValue("BindingInformation", string.Format("{0}:{1}:{2}", address, port, hostHeader));
      bindingObject.SetPropertyValue("Protocol", protocol);
      
      return new Bindings(bindingObject);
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
      if (!_disposed)
      {
        if (disposing && _bindingsObject != null)
        {
          _bindingsObject.Dispose();
        }
        _bindingsObject = null;
        _disposed = true;
      }
    }

    #endregion
  }
}
