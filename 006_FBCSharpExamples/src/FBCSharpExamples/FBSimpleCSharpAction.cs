/*
 * Implements a custom action that checks a UserID and Password property pair. OnValidate rejects
 * blank values. OnExecute expands both properties as expressions and returns false as soon as
 * either expansion fails. When the credentials match, it logs a greeting, sets the UserID
 * parameter of the OnLogin action event, fires that event and returns true. SupportsAbort reports
 * true, but AbortAction does nothing.
 */
using Interop.FB50CustomActionInterfaces;

namespace FBCSharpExamples
{
    public class FBSimpleCSharpAction : IFBCustomAction
    {
        public FBSimpleCSharpAction()
        {

        }

        #region IFBCustomAction Members

        public bool OnExecute(Interop.FB50CustomActionInterfaces.IFBCustomActionExecuteContext Context)
        {
            string sUserID = Context.Properties.get_PropertyAsString("UserID");
            string sPassword;

            // The expansion happens in place through ref, and a failed expansion ends the action
            // before the password property is read.
            bool bo = Context.TryExpandExpression("UserID", sUserID, true, ref sUserID);

            if (!bo)
                return false;

            sPassword = Context.Properties.get_PropertyAsString("Password");
            bo = Context.TryExpandExpression("Password", sPassword, true, ref sPassword);

            if (!bo)
                return false;

            // A login succeeds only when the expanded user ID is non-empty and the expanded
            // password equals a fixed literal. Any other combination logs a rejection and returns
            // false.
            if ((sUserID != "") && (sPassword == "1234"))
            {
                Context.SendLogMessage("Congratulations " + sUserID + " - you have logged in!");

                // Fire the OnLogin event
                Interop.FB50CustomActionInterfaces.IFBCustomActionEvents ae;
                ae = Context.ActionEvents();
                // The parameter is set on the named event before ExecuteEvent fires it, so the
                // event carries the expanded user ID.
                ae.get_ActionEventsByName("OnLogin").set_ParameterValues("UserID", sUserID);
                Context.ExecuteEvent("OnLogin");

                return true;
            }
            else
            {
                Context.SendLogMessage("Invalid User ID or Password");
                return false;
            }
        }

        public bool SupportsAbort()
        {
            return true;
        }

        public bool OnValidate(Interop.FB50CustomActionInterfaces.IFBCustomActionValidateContext Context)
        {
            bool bRes = true;
            
            string sUserID = Context.Properties.get_PropertyAsString("UserID");
            string sPassword = Context.Properties.get_PropertyAsString("Password");

            // These checks look at the raw, unexpanded property values, so a property that holds
            // only an expression passes here even if it later expands to an empty string.
            if (sUserID == null || sUserID.Length == 0)
            {
                Context.SendValidationErrorMessage("UserID", "UserID cannot be blank!");
                bRes = false;
            }

            if (sPassword == null || sPassword.Length == 0)
            {
                Context.SendValidationErrorMessage("Password", "Password cannot be blank!");
                bRes = false;
            }

            return bRes;
        }

        public void AbortAction(Interop.FB50CustomActionInterfaces.IFBCustomActionExecuteContext Context)
        {            
            
        }

        #endregion
    }
}
