/*
 * Shared base for the IIS 7 actions. It reads connection settings either from the global 'IIS 7
 * Options' or from the action's own properties, and opens a Connection in Execute. Derived actions
 * call base.Execute first and stop if it returns false, then use the Connection property.
 * GetWebsiteNames, GetWebsiteIndexes and GetApplicationPools each open their own connection from a
 * newline-separated parameter string and list sites or pools from the server.
 */
using System;
using System.Collections;
using System.Security;
using IIS.Actions.IIS7.API;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace IIS.Actions.IIS7
{
  public abstract class BaseIIS7Action
    : StandardAction
  {
    private const string Options_Category = "Internet";
    private const string Options_Name = "IIS 7 Options";
    private const string Options_Property_Hostname = "Hostname";
    private const string Options_Property_Username = "Username";
    private const string Options_Property_Password = "Token";

    private const string Property_UseGlobalServerSettings = "UseGlobalServerSettings";
    private const string Property_UseGlobalAuthenticationSettings = "UseGlobalAuthenticationSettings";
    private const string Property_Hostname = "Hostname";
    private const string Property_Username = "Username";
    private const string Property_Password = "Token";

    /// <summary>
    /// Null until Execute succeeds; derived actions read it only after base.Execute returns true.
    /// </summary>
    private Connection _connection = null;


    protected bool UseGlobalServerSettings
    {
      get { return (bool)this.GetProperty(Property_UseGlobalServerSettings); }
    }

    protected bool UseGlobalAuthenticationSettings
    {
      get { return (bool)this.GetProperty(Property_UseGlobalAuthenticationSettings); }
    }

    protected string Hostname
    {
      get
      {
        // The server setting and the authentication settings are switched separately, so the
        // hostname can be global while the credentials come from the action, or the reverse.
        string hostname = this.UseGlobalServerSettings ? this.GetOptionString(Options_Category, Options_Name, Options_Property_Hostname) : this.GetString(Property_Hostname);
        if (!string.IsNullOrEmpty(hostname))
        {
          // Expansion runs only on non-empty values, so null or empty is returned unchanged.
          hostname = this.ExpandExpression(hostname);
        }
        return hostname;
      }
    }

    protected string Username
    {
      get
      {
        string username = this.UseGlobalAuthenticationSettings ? this.GetOptionString(Options_Category, Options_Name, Options_Property_Username) : this.GetString(Property_Username);
        if (!string.IsNullOrEmpty(username))
        {
          username = this.ExpandExpression(username);
        }
        return username;
      }
    }

    protected string Password
    {
      get
      {
        string password = this.UseGlobalAuthenticationSettings ? this.GetOptionString(Options_Category, Options_Name, Options_Property_Password) : this.GetString(Property_Password);
        if (!string.IsNullOrEmpty(password))
        {
          // The stored value is encrypted, so it is decrypted before expansion; expanding first
          // would work on the ciphertext instead of the password text.
          password = this.Context.DecryptString(password);
          password = this.ExpandExpression(password);
        }
        return password;
      }
    }

    internal Connection Connection
    {
      get { return this._connection; }
    }


    public override bool Execute()
    {
      // The logger is set before connecting, so messages that the API classes write through Log go
      // to this action's context.
      Log.SetLogger(new FBLogAdapter(this.Context));
      try
      {
        this._connection = this.EstablishConnection();
      }
      catch (Exception ex)
      {
        this.Context.SendLogMessage("Could not establish connection to IIS server. " + ex.Message, StatusType.Error);
        // Connection errors are reported on the context and turned into a false result instead of
        // being thrown.
        return false;
      }

      return true;
    }

    private Connection EstablishConnection()
    {
      // The password characters are copied into a SecureString for the Connection constructor. The
      // SecureString is disposed when the block ends, after the constructor has returned.
      using (SecureString pwd = new SecureString())
      {
        foreach (char c in this.Password)
        {
          pwd.AppendChar(c);
        }

        return new Connection(this.Hostname, this.Username, pwd);
      }
    }

    public object[] GetWebsiteNames(object value)
    {
      // Expects the server name, user name and password on separate lines. Empty lines are
      // dropped, so fewer than three non-empty lines make the indexing below throw
      // IndexOutOfRangeException. The password is used as given, with no decryption or expansion.
      string[] parameters = this.SplitParameters(value);
      string serverName = parameters[0];
      string username = parameters[1];
      string password = parameters[2];

      ArrayList websites = new ArrayList();
      using (SecureString pwd = new SecureString())
      {
        foreach (char c in password)
        {
          pwd.AppendChar(c);
        }

        Connection connection = new Connection(serverName, username, pwd);
        foreach (Site site in Site.Enumerate(connection))
        {
          websites.Add(site.Name);
        }
      }
      return websites.ToArray();
    }

    public object[] GetWebsiteIndexes(object value)
    {
      string[] parameters = this.SplitParameters(value);
      string serverName = parameters[0];
      string username = parameters[1];
      string password = parameters[2];

      ArrayList websiteIndexes = new ArrayList();
      using (SecureString pwd = new SecureString())
      {
        foreach (char c in password)
        {
          pwd.AppendChar(c);
        }

        Connection connection = new Connection(serverName, username, pwd);
        foreach (Site site in Site.Enumerate(connection))
        {
          // Site IDs are returned as strings, matching the string names returned by
          // GetWebsiteNames.
          websiteIndexes.Add(site.ID.ToString());
        }
      }
      return websiteIndexes.ToArray();
    }

    public object[] GetApplicationPools(object value)
    {
      string[] parameters = this.SplitParameters(value);
      string serverName = parameters[0];
      string username = parameters[1];
      string password = parameters[2];

      ArrayList applicationPools = new ArrayList();
      using (SecureString pwd = new SecureString())
      {
        foreach (char c in password)
        {
          pwd.AppendChar(c);
        }

        Connection connection = new Connection(serverName, username, pwd);
        foreach (ApplicationPool pool in ApplicationPool.Enumerate(connection))
        {
          applicationPools.Add(pool.Name);
        }
      }
      return applicationPools.ToArray();
    }

    private string[] SplitParameters(object parameters)
    {
      string parametersString = parameters as string;
      if (parametersString != null)
      {
        // Only a string input is split; any other value, including null, yields an empty array.
        return parametersString.Split(new string[]{"\n"}, StringSplitOptions.RemoveEmptyEntries);
      }

      return new string[0];
    }
  }
}
