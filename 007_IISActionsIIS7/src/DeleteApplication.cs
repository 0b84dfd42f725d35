/*
 * Deletes an IIS application identified by its path within a website chosen by numeric index or by
 * name. Execute resolves the site, finds the application under that site's name and deletes it.
 * Any failure, including a missing site or application, is logged and returns false.
 */
using System;
using IIS.Actions.IIS7.API;
using RentaRel.CustomActionApi;

namespace IIS.Actions.IIS7
{
  public sealed class DeleteApplication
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
        // Empty or non-integer text gives null; for example, '1' gives 1.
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
        // The site is looked up only to get its name for Application.Find. With UseWebsiteIndex
        // set and no valid index, .Value throws and the catch logs it.
        Site site = this.UseWebsiteIndex ? Site.Find(this.Connection, this.WebsiteIndex.Value) : Site.Find(this.Connection, this.WebsiteName);
        Application application = Application.Find(this.Connection, site.Name, this.Path);
        application.Delete();
        // StatusType is written out in full because this file has no using directive for the
        // Interop namespace.
        this.Context.SendLogMessage(string.Format("Application with path '{0}' has been deleted.", this.Path), RentaRel.CustomActionApi.Interop.StatusType.Success);
      }
      catch (Exception ex)
      {
        this.Context.SendLogMessage(string.Format("Could not delete the application. {0}", ex.Message), RentaRel.CustomActionApi.Interop.StatusType.Error);
        return false;
      }

      return true;
    }

    public override void Validate()
    {
      // These checks mirror what Execute needs, so a bad selector or an empty path shows up as a
      // validation error instead of a runtime failure.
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
        this.SendValidationError(Property_Path, "The application path must be provided.");
      }
    }
  }
}
