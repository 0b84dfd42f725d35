/*
 * Creates an IIS application under a website chosen by numeric index or by name, then assigns it
 * an application pool and commits the change. Validate checks the same inputs that Execute depends
 * on, so a missing or non-integer index, or an empty name or path, is reported before the action
 * runs.
 */
using System;
using IIS.Actions.IIS7.API;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace IIS.Actions.IIS7
{
  public sealed class CreateApplication
    : BaseIIS7Action
  {
    /// <summary>
    /// Used when the ApplicationPool property expands to null or empty.
    /// </summary>
    private const string Default_ApplicationPool = "DefaultAppPool";
    private const string Property_UseWebsiteIndex = "UseWebsiteIndex";
    private const string Property_WebsiteIndex = "WebsiteIndex";
    private const string Property_WebsiteName = "WebsiteName";
    private const string Property_Path = "Path";
    private const string Property_PhysicalPath = "PhysicalPath";
    private const string Property_ApplicationPool = "ApplicationPool";


    private bool UseWebsiteIndex
    {
      get { return (bool)this.GetProperty(Property_UseWebsiteIndex); }
    }

    private int? WebsiteIndex
    {
      get
      {
        int websiteIndex;
        // Returns null for an empty expansion or for text that is not an integer. For example, '3'
        // gives 3, while 'abc' or '3.5' gives null.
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

    private string PhysicalPath
    {
      get { return this.ExpandProperty(Property_PhysicalPath); }
    }

    private string ApplicationPool
    {
      get
      {
        string applicationPool = this.ExpandProperty(Property_ApplicationPool);
        if (!string.IsNullOrEmpty(applicationPool))
        {
          return applicationPool;
        }
        return Default_ApplicationPool;
      }
    }


    public override bool Execute()
    {
      if (!base.Execute())
      {
        return false;
      }

      try
      {
        // If UseWebsiteIndex is set but WebsiteIndex is null, .Value throws
        // InvalidOperationException, which the catch below logs as a failure. Either lookup yields
        // the site's name, which is what Application.Create takes.
        Site site = this.UseWebsiteIndex ? Site.Find(this.Connection, this.WebsiteIndex.Value) : Site.Find(this.Connection, this.WebsiteName);
        Application application = Application.Create(this.Connection, site.Name, this.Path, this.PhysicalPath);
        // Application.Create takes no pool argument, so the pool is set on the returned object and
        // CommitChanges is called afterwards.
        application.ApplicationPool = this.ApplicationPool;
        application.CommitChanges();
        this.Context.SendLogMessage(string.Format("Application with path '{0}' has been created.", this.Path), StatusType.Success);
      }
      catch (Exception ex)
      {
        this.Context.SendLogMessage(string.Format("Could not create the new application. {0}", ex.Message), StatusType.Error);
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
          // Each check reports separately, so one run can send both a site error and a path error.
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
