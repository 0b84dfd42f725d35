/*
 * Starts, stops or restarts an IIS website chosen by index or by name, as a boolean property
 * decides. Execute runs the base step, resolves the site, dispatches on the operation property and
 * logs the result. Any exception, including one from a missing index, becomes an error log entry
 * and a false return. Validate checks only the identifier the flag selects.
 */
using RentaRel.CustomActionApi.Interop;
using IIS.Actions.IIS7.API;
using System;

namespace IIS.Actions.IIS7
{
    public sealed class StartStopRestartWebsiteAction : BaseIIS7Action
    {
        #region Private Fields
        private const string Property_UseWebsiteIndex = "UseWebsiteIndex";
        private const string Property_WebsiteIndex = "WebsiteIndex";
        private const string Property_WebsiteName = "WebsiteName";
        /// <summary>
        /// The key is WebsiteAction, unlike the pool action's Action key.
        /// </summary>
        private const string Property_Action = "WebsiteAction";

        /// <summary>
        /// Inside this class this nested enum hides IIS7.Action, so Restart is available here and
        /// Recycle is not.
        /// </summary>
        enum Action
        {
            Start,
            Stop,
            Restart
        }
        #endregion

        #region Public Methods
        public override bool Execute()
        {
            if (!base.Execute())
                return false;

            try
            {
                // When the index flag is set but the index text does not parse, .Value throws and
                // the catch reports the failure.
                Site site = this.UseWebsiteIndex ? Site.Find(this.Connection, this.WebsiteIndex.Value) : Site.Find(this.Connection, this.WebsiteName);

                switch (this.WebsiteAction)
                {
                    case Action.Start:
                        site.Start();
                        this.Context.SendLogMessage("Website started.", StatusType.Information);
                        break;

                    case Action.Stop:
                        site.Stop();
                        this.Context.SendLogMessage("Website stopped.", StatusType.Information);
                        break;

                    case Action.Restart:
                        site.Restart();
                        this.Context.SendLogMessage("Website restarted.", StatusType.Information);
                        break;
                }
            }
            catch (Exception Exc)
            {
                // The operation formats by member name, for example "Could not Restart website. "
                // followed by the exception text.
                this.Context.SendLogMessage(string.Format("Could not {0} website. {1}", this.WebsiteAction, Exc.Message), StatusType.Error);
                return false;
            }

            return true;
        }

        public override void Validate()
        {
            if (this.UseWebsiteIndex)
            {
                if (!this.WebsiteIndex.HasValue)
                    this.SendValidationError("Website Index", "The website's index has either not been provided or the expanded value is not an integer.");
            }
            else if (string.IsNullOrEmpty(this.WebsiteName))
                this.SendValidationError("Website Name", "The website's name has not been provided.");
        }
        #endregion

        #region Data Members
        private bool UseWebsiteIndex
        {
            get
            {
                // The stored property must be a boxed bool, otherwise this cast throws.
                return (bool)this.GetProperty(Property_UseWebsiteIndex);
            }
        }

        private int? WebsiteIndex
        {
            get
            {
                string raw = this.ExpandProperty(Property_WebsiteIndex);
                int i;
                // "7" parses to 7, while any non-integer text gives null, which Validate reports.
                if (int.TryParse(raw, out i))
                    return i;
                return null;
            }
        }

        private string WebsiteName
        {
            get
            {
                return this.ExpandProperty(Property_WebsiteName);
            }
        }

        private Action WebsiteAction
        {
            get
            {
                return (Action)this.GetProperty(Property_Action);
            }
        }
        #endregion
    }
}
