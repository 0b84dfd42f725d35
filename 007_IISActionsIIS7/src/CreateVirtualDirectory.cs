/*
 * Creates an IIS virtual directory under a website chosen by numeric index or by name, sets its
 * AllowSubDirConfig flag and saves it. The lookup turns either choice into a site name, which
 * VirtualDirectory.Create needs together with the directory path, application path and physical
 * path. Validate requires the site selector, the path and the application path; the physical path
 * is not checked.
 */
using System;
using IIS.Actions.IIS7.API;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace IIS.Actions.IIS7
{
  public sealed class CreateVirtualDirectory
    : BaseIIS7Action
  {
    private const string Property_UseWebsiteIndex = "UseWebsiteIndex";
    private const string Property_WebsiteIndex = "WebsiteIndex";
    private const string Property_WebsiteName = "WebsiteName";
    private const string Property_Path = "Path";
    private const string Property_ApplicationPath = "ApplicationPath";
    private const string Property_PhysicalPath = "PhysicalPath";
    private const string Property_AllowSubDirConfig = "AllowSubDirConfig";


    private bool UseWebsiteIndex
    {
      get { return (bool)this.GetProperty(Property_UseWebsiteIndex); }
    }

    private int? WebsiteIndex
    {
      get
      {
        int websiteIndex;
        // An empty expansion or non-integer text gives null; for example, '12' gives 12 and
        // 'twelve' gives null.
        if (!string.IsNullOrEmpty(this.ExpandProperty(Property_WebsiteIndex)) && int.TryParse(this.ExpandProperty(Property_WebsiteIndex), out websiteIndex))
        {
          return websiteIndex;
        }

        return null;
      }
    }

    private string WebsiteName
    {
      get { return this.ExpandProperty(Property_WebsiteName); }
    }

    private string Path
    {
      get { return this.ExpandProperty(Property_Path); }
    }

    private string ApplicationPath
    {
      get { return this.ExpandProperty(Property_ApplicationPath); }
    }

    private string PhysicalPath
    {
      get { return this.ExpandProperty(Property_PhysicalPath); }
    }

    private bool AllowSubDirConfig
    {
      get { return (bool)this.GetProperty(Property_AllowSubDirConfig); }
    }


    public override bool Execute()
    {
      if (!base.Execute())
      {
        return false;
      }

      try
      {
        // With UseWebsiteIndex set and no valid index, .Value throws InvalidOperationException,
        // which is caught and logged below.
        Site site = this.UseWebsiteIndex ? Site.Find(this.Connection, this.WebsiteIndex.Value) : Site.Find(this.Connection, this.WebsiteName);
        VirtualDirectory virtualDirectory = VirtualDirectory.Create(this.Connection, site.Name, this.Path, this.ApplicationPath, this.PhysicalPath);
        // Create has already made the directory on the server, and this flag is set on the copy
        // returned by its Find. It reaches the server only through the CommitChanges Put that
        // follows.
        virtualDirectory.AllowSubDirConfig = this.AllowSubDirConfig;
        virtualDirectory.CommitChanges();
        this.Context.SendLogMessage("Created new virtual directory.", StatusType.Success);
      }
      catch (Exception ex)
      {
        this.Context.SendLogMessage("Could not create new virtual directory. " + ex.Message, StatusType.Error);
        return false;
      }

      return true;
    }

    public override void Validate()
    {
      if (this.UseWebsiteIndex)
      {
        if (!this.WebsiteIndex.HasValue)
        {
          this.SendValidationError("Website Index", "The website's index has either not been provided or the expanded value is not an integer.");
        }
      }
      else
      {
        if (string.IsNullOrEmpty(this.WebsiteName))
        {
          this.SendValidationError("Website Name", "The website's name has not been provided.");
        }
      }

      if (string.IsNullOrEmpty(this.Path))
      {
        this.SendValidationError(Property_Path, "The virtual directory path must be provided.");
      }

      // The application path is required because VirtualDirectory.Create passes it to the WMI
      // Create method.
      if (string.IsNullOrEmpty(this.ApplicationPath))
      {
        this.SendValidationError("Application Path", "The application path must be provided.");
      }
    }
  }
}
