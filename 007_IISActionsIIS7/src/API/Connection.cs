using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;

namespace IIS.Actions.IIS7.API
{
  class Connection
  {
    #region Members

    private const string WMI_WebAdministration = @"root/WebAdministration";
    private ManagementScope _scope;

    #endregion

    #region Constructor

    /// <summary>
    /// Creates a connection to the server at the specified address with the specified
    /// user name and password.
    /// </summary>
    /// <param name="hostname"></param>
    /// <param name="username"></param>
    /// <param name="password"></param>
    public Connection(string hostname, string username, SecureString password)
    {
      // Connects at construction, so a bad host or credentials fail here rather than on first
      // query.
      _scope = CreateManagementScope(hostname, CreateConnectionObject(username, password));
    }

    #endregion

    #region Init methods

    /// <summary>
    /// Create a connection object that specifies the user name, password, 
    /// authority, and impersonation level for a WMI connection.
    /// </summary>
    private ConnectionOptions CreateConnectionObject(string username, SecureString password)
    {
      ConnectionOptions connection = new ConnectionOptions();
      // A remote server may be slow to answer; each call waits up to five minutes.
      connection.Timeout = TimeSpan.FromMinutes(5);
      // The WebAdministration namespace requires packet privacy, so the password and data are
      // encrypted on the wire, with or without explicit credentials.
      connection.Authentication = AuthenticationLevel.PacketPrivacy;

      // With no user name, the current process identity is used.
      if (!string.IsNullOrEmpty(username))
      {
        connection.Impersonation = ImpersonationLevel.Impersonate;

        connection.Username = username;
        connection.EnablePrivileges = true;

        // Convert password string to an IntPtr BSTR (OLE Automation string)
        IntPtr bstr = Marshal.SecureStringToBSTR(password);
        connection.Password = Marshal.PtrToStringBSTR(bstr);
        // The unmanaged copy is zeroed and freed at once, leaving only the managed string that the
        // options need.
        Marshal.ZeroFreeBSTR(bstr);
        bstr = IntPtr.Zero;
      }
      
      return connection;
    }

    /// <summary>
    /// A ManagementScope represents a namespace path for WMI operations, 
    /// used to query on objects that contain management information about 
    /// WMI resources such as disks, files, services etc
    /// </summary>
    /// <param name="hostname">The IP or the DNS host name</param>
    /// <param name="connectionOptions">WMI connection instance</param>
    private ManagementScope CreateManagementScope(string hostname, ConnectionOptions connectionOptions)
    {
      // An empty host name yields a local path; otherwise e.g. "srv" gives
      // "//srv/root/WebAdministration".
      string path = string.Format("{0}{1}", string.IsNullOrEmpty(hostname) ? string.Empty : string.Format(@"//{0}/", hostname),
        WMI_WebAdministration);
      
      ManagementScope scope = new ManagementScope(path, connectionOptions);
      scope.Connect();

      Log.SendMessage(LogLevel.Information, "Connected to IIS server on '{0}'.", string.IsNullOrEmpty(hostname) ? "localhost" : hostname);
      return scope;
    }

    #endregion

    #region Properties

    public ManagementScope Scope
    {
      get { return _scope; }
    }

    #endregion

    /// <summary>
    /// Escapes a value so it can be placed inside a quoted WQL string literal.
    /// </summary>
    internal static string EscapeQueryValue(string value)
    {
      // Backslashes are doubled first so those added before quotes are not escaped again, e.g.
      // a'b\c becomes a\'b\\c.
      return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
    }
  }
}
