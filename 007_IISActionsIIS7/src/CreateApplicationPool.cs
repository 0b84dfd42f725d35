/*
 * Creates an IIS application pool from the action's properties. It sets the pool's pipeline mode,
 * its 32-bit flag and, when given, its framework version, then commits the changes. Only the name
 * is validated; an error while creating or committing is logged and turns into a false result.
 */
using System;
using IIS.Actions.IIS7.API;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace IIS.Actions.IIS7
{
  public sealed class CreateApplicationPool
    : BaseIIS7Action
  {
    private const string Property_Name = "Name";
    private const string Property_AutoStart = "AutoStart";
    private const string Property_PipelineMode = "PipelineMode";
    private const string Property_FrameworkVersion = "FrameworkVersion";
    private const string Property_Enable32BitAppOnWin64 = "Enable32BitAppOnWin64";


    private string Name
    {
      get { return this.ExpandProperty(Property_Name); }
    }

    private bool AutoStart
    {
      get { return (bool)this.GetProperty(Property_AutoStart); }
    }

    private string FrameworkVersion
    {
      get { return this.ExpandProperty(Property_FrameworkVersion); }
    }

    private PipelineMode PipelineMode
    {
      // The property value is unboxed as int and converted to the PipelineMode enum. A null value
      // throws NullReferenceException and a non-int value throws InvalidCastException.
      get { return (PipelineMode)(int)this.GetProperty(Property_PipelineMode); }
    }

    private bool Enable32BitAppOnWin64
    {
      get { return (bool)this.GetProperty(Property_Enable32BitAppOnWin64); }
    }


    public override bool Execute()
    {
      if (!base.Execute())
      {
        return false;
      }

      try
      {
        // AutoStart is passed at creation; the other settings are set afterwards and committed in
        // one call.
        ApplicationPool applicationPool = ApplicationPool.Create(this.Connection, this.Name, this.AutoStart);
        applicationPool.PipelineMode = this.PipelineMode;
        applicationPool.Enable32BitAppOnWin64 = this.Enable32BitAppOnWin64;
        // An empty version leaves whatever value Create gave the pool, instead of writing an empty
        // string.
        if (!string.IsNullOrEmpty(this.FrameworkVersion))
        {
          applicationPool.FrameworkVersion = this.FrameworkVersion;
        }
        applicationPool.CommitChanges();
        this.Context.SendLogMessage(string.Format("Created new application pool with name '{0}'.", this.Name), StatusType.Success);
      }
      catch (Exception ex)
      {
        this.Context.SendLogMessage("Could not create the new application pool. " + ex.Message, StatusType.Error);
        return false;
      }

      return true;
    }

    public override void Validate()
    {
      if (string.IsNullOrEmpty(this.Name))
      {
        this.SendValidationError(Property_Name, "The new application pool's name must be provided.");
      }
    }
  }
}
