/*
 * Deletes an IIS virtual directory identified by its path within a website chosen by numeric index
 * or by name. The site lookup supplies the site name, VirtualDirectory.Find locates the entry, and
 * Delete removes it on the server at once. Failures are logged and make Execute return false.
 */
using System;
using IIS.Actions.IIS7.API;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace IIS.Actions.IIS7
{
  public sealed class DeleteVirtualDirectory
    : BaseIIS7Action
  {
    private const string Property_UseWebsiteIndex = "UseWebsiteIndex";
    private const string Property_WebsiteIndex = "WebsiteIndex";
    private const string Property_WebsiteName = "WebsiteName";
    private const string Property_Path = "Path";


    private bool UseWebsiteIndex
    {
      get { return (bool)this.GetProperty(Property_UseWebsiteIndex); }
    }

    private int? WebsiteIndex
    {
      get
      {
        int websiteIndex;
        // Empty or non-integer text gives null; for example, '2' gives 2.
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


    public override bool Execute()
    {
      if (!base.Execute())
      {
        return false;
      }

      try
      {
        Site site = this.UseWebsiteIndex ? Site.Find(this.Connection, this.WebsiteIndex.Value) : Site.Find(this.Connection, this.WebsiteName);
        // Find throws ManagementException when no directory matches the site name and path, so a
        // missing directory ends in the catch block below.
        VirtualDirectory virtualDirectory = VirtualDirectory.Find(this.Connection, site.Name, this.Path);
        // ManagementObject.Delete acts on the server directly, so no CommitChanges call follows.
        virtualDirectory.Delete();
        this.Context.SendLogMessage("Deleted virtual directory.", StatusType.Success);
      }
      catch (Exception ex)
      {
        this.Context.SendLogMessage("Could not delete virtual directory. " + ex.Message, StatusType.Error);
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

      // The path is checked whichever site selector is used, so an empty path is reported together
      // with any site error.
      if (string.IsNullOrEmpty(this.Path))
      {
        this.SendValidationError(Property_Path, "The virtual directory path must be provided.");
      }
    }
  }
}
