/*
 * Deletes an IIS application pool found by its expanded name, and logs either success or the
 * caught error message to the host context. Execute runs the base step first and then looks up and
 * deletes the pool. Validate only checks that the name is non-empty.
 */
using RentaRel.CustomActionApi.Interop;
using IIS.Actions.IIS7.API;

namespace IIS.Actions.IIS7
{
    public sealed class DeleteApplicationPool : BaseIIS7Action
    {
        #region Private Fields
        private const string Property_Name = "Name";
        #endregion

        #region Public Methods
        public override bool Execute()
        {
            if (!base.Execute())
                return false;

            try
            {
                // A failure in either the lookup or the deletion lands in the catch, so the action
                // logs it and reports false instead of throwing.
                ApplicationPool pool = ApplicationPool.Find(Connection, Name);
                pool.Delete();

                this.Context.SendLogMessage(
                    string.Format("Deleted application pool with name '{0}'.", Name),
                    StatusType.Information);
            }
            catch (System.Exception Exc)
            {
                this.Context.SendLogMessage("Could not delete application pool. " + Exc.Message, StatusType.Error);
                return false;
            }

            return true;
        }

        public override void Validate()
        {
            if (string.IsNullOrEmpty(Name))
                this.SendValidationError(Property_Name, "The application pool's name must be provided.");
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
        #endregion
    }
}
