/*
 * Deletes one IIS website, chosen either by numeric index or by name depending on a boolean
 * property. Execute runs the base step, resolves the site, deletes it and logs. Any exception
 * becomes an error log entry and a false result. Validate checks only the identifier that the flag
 * selects.
 */
using RentaRel.CustomActionApi.Interop;
using IIS.Actions.IIS7.API;
using System;

namespace IIS.Actions.IIS7
{
    public sealed class DeleteWebsiteAction : BaseIIS7Action
    {
        #region Private Fields
        private const string Property_UseWebsiteIndex = "UseWebsiteIndex";
        private const string Property_WebsiteIndex = "WebsiteIndex";
        private const string Property_WebsiteName = "WebsiteName";
        #endregion

        #region Public Methods
        public override bool Execute()
        {
            if (!base.Execute())
                return false;

            try
            {
                // With the index flag set and WebsiteIndex null, .Value throws
                // InvalidOperationException, which the catch below turns into a logged failure.
                Site site = this.UseWebsiteIndex ? Site.Find(this.Connection, this.WebsiteIndex.Value) : Site.Find(this.Connection, this.WebsiteName);
                site.Delete();

                this.Context.SendLogMessage("Website deleted.", StatusType.Information);
            }
            catch (Exception Exc)
            {
                this.Context.SendLogMessage("Could not delete website. " + Exc.Message, StatusType.Error);
                return false;
            }

            return true;
        }

        public override void Validate()
        {
            // The labels passed to SendValidationError here are display names, not the property
            // key constants.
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
                // This is an unboxing cast, so the stored property must be a boxed bool or the
                // getter throws.
                return (bool)this.GetProperty(Property_UseWebsiteIndex);
            }
        }

        private int? WebsiteIndex
        {
            get
            {
                // The expanded text is parsed on every read: "42" yields 42, while "abc" yields
                // null.
                string raw = this.ExpandProperty(Property_WebsiteIndex);
                int i;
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
        #endregion
    }
}
