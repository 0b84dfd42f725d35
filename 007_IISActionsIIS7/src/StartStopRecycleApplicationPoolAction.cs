/*
 * Starts, stops or recycles an IIS application pool named by an expanded property, with the
 * operation picked by an enum property. Execute runs the base step, finds the pool, applies the
 * chosen operation and logs a matching message. Exceptions are logged and turn into a false
 * result. Validate checks only the name.
 */
using RentaRel.CustomActionApi.Interop;
using IIS.Actions.IIS7.API;
using System;

namespace IIS.Actions.IIS7
{
    public sealed class StartStopRecycleApplicationPoolAction : BaseIIS7Action
    {
        #region Private Fields
        private const string Property_Name = "Name";
        private const string Property_Action = "Action";
        #endregion

        #region Public Methods
        public override bool Execute()
        {
            if (!base.Execute())
                return false;

            try
            {
                ApplicationPool pool = ApplicationPool.Find(Connection, this.Name);

                // Each case calls the pool method before logging, so the success message is only
                // sent when that call did not throw.
                switch (this.Action)
                {
                    case IIS7.Action.Start:
                        pool.Start();
                        this.Context.SendLogMessage("Application pool started.", StatusType.Information);
                        break;

                    case IIS7.Action.Stop:
                        pool.Stop();
                        this.Context.SendLogMessage("Application pool stopped.", StatusType.Information);
                        break;

                    case IIS7.Action.Recycle:
                        pool.Recycle();
                        this.Context.SendLogMessage("Application pool recycled.", StatusType.Information);
                        break;
                }
            }
            catch (Exception Exc)
            {
                // The enum formats by its member name, so a failed stop logs "Could not 'Stop' the
                // application pool." followed by the exception text.
                this.Context.SendLogMessage(string.Format("Could not '{0}' the application pool. {1}", Action, Exc.Message), StatusType.Error);
                return false;
            }

            return true;
        }

        public override void Validate()
        {
            if (string.IsNullOrEmpty(this.Name))
                this.SendValidationError(Property_Name, "The name of the application pool must be provided.");
        }
        #endregion

        #region Data Members
        private string Name
        {
            get
            {
                return this.ExpandProperty(Property_Name);
            }
        }

        private IIS7.Action Action
        {
            get
            {
                // The property is read fresh on every access, so the catch block reads it again to
                // build its message.
                return (Action)this.GetProperty(Property_Action);
            }
        }
        #endregion
    }
}
