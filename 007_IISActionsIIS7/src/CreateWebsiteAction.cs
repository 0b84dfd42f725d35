/*
 * Creates an IIS website with a physical path, an auto-start flag and one binding built from
 * address, port, host header and protocol. Before creating, it checks for a site with the same
 * name, and IgnoreFailureIfExists decides whether that case counts as success. Other errors are
 * logged and return false.
 */
using System;
using IIS.Actions.IIS7.API;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace IIS.Actions.IIS7
{
  public sealed class CreateWebsiteAction
    : BaseIIS7Action
  {
    private const string Property_Name = "Name";
    private const string Property_Path = "Path";
    private const string Property_AutoStart = "AutoStart";
    private const string Property_Address = "Address";
    private const string Property_Port = "Port";
    private const string Property_HostHeader = "HostHeader";
    private const string Property_Protocol = "Protocol";
    private const string Property_IgnoreFailureIfExists = "IgnoreFailureIfExists";


    public string Name
    {
      get { return this.ExpandProperty(Property_Name); }
    }

    public string Path
    {
      get { return this.ExpandProperty(Property_Path); }
    }

    public bool AutoStart
    {
      get { return (bool)this.GetProperty(Property_AutoStart); }
    }

    public string Address
    {
      get { return this.ExpandProperty(Property_Address); }
    }

    public int? Port
    {
      get
      {
        int port;
        // The port property is expanded twice. An empty or non-integer value gives null, which is
        // passed to Bindings.Create as is; for example, '8080' gives 8080 and '80a' gives null.
        if (!string.IsNullOrEmpty(this.ExpandProperty(Property_Port)) && int.TryParse(this.ExpandProperty(Property_Port), out port))
        {
          return port;
        }

        return null;
      }
    }

    public string HostHeader
    {
      get { return this.ExpandProperty(Property_HostHeader); }
    }

    public string Protocol
    {
      get { return this.ExpandProperty(Property_Protocol); }
    }

    public bool IgnoreFailureIfExists
    {
      get { return (bool)this.GetProperty(Property_IgnoreFailureIfExists); }
    }


    public override bool Execute()
    {
      if (!base.Execute())
      {
        return false;
      }

      try
      {
        if (Site.Exists(this.Connection, this.Name))
        {
          this.Context.SendLogMessage("Website has not been created as an existing site exists with the same name already exists.", StatusType.Error);
          // The message is logged with error status either way, but a true IgnoreFailureIfExists
          // makes the action report success and leaves the existing site unchanged.
          return this.IgnoreFailureIfExists;
        }

        Site.Create(
          this.Connection,
          this.Name, 
          this.Path, 
          this.AutoStart,
          Bindings.Create(
            this.Connection,
            this.Address, 
            this.Port,
            this.HostHeader, 
            this.Protocol));

        this.Context.SendLogMessage("Website created.", StatusType.Success);
      }
      catch (Exception ex)
      {
        this.Context.SendLogMessage("Could not create new website. " + ex.Message, StatusType.Error);
        return false;
      }

      return true;
    }

    public override void Validate()
    {
      // Only the name and physical path are checked; address, port, host header and protocol are
      // not validated here.
      if (string.IsNullOrEmpty(this.Name))
      {
        this.SendValidationError(Property_Name, "The name of the new website must be provided.");
      }

      if (string.IsNullOrEmpty(this.Path))
      {
        this.SendValidationError(Property_Path, "The physical path of the new website must be provided");
      }
    }
  }
}
