/*
 * Provides the shared plumbing for work item custom actions. OnExecute runs a subclass's DoExecute
 * and turns any exception into log messages and a false result, so each helper reports failure by
 * throwing EWorkItemException with a readable message. A subclass typically calls GetWorkItemStore
 * first to connect and authenticate with the configured server and credentials. It then either
 * calls GetWorkItems, which picks a query or a single ID/revision lookup from the action
 * properties, or edits an item with ApplyWorkItemEdits and checks it with ValidateWorkItem before
 * saving. Settings come from the context's property store and are expanded through
 * ExpandExpression, with server and credential defaults read from the "Other / Team Foundation
 * Work Items" options object.
 */
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

using RentaRel.CustomActionApi.Interop;

namespace RentaRel.TeamFoundation.WorkItems
{
    public abstract class BaseWorkItemAction : ICustomAction
    {
        /// <summary>
        /// Returns true only when DoExecute completes without throwing. An EWorkItemException
        /// message is logged exactly as it stands, while any other exception is logged after a
        /// generic prefix line; both cases return false.
        /// </summary>
        public bool OnExecute(ICustomActionExecuteContext Context)
        {
            try
            {
                DoExecute(Context);
                return true;
            }
            catch (EWorkItemException e)
            {
                // Failures are logged at Information level; the false return value is what tells
                // the caller the action failed.
                Context.SendLogMessage(e.Message, StatusType.Information);
            }
            catch (Exception e)
            {
                Context.SendLogMessage("An unexpected error occured : ", StatusType.Information);
                Context.SendLogMessage(e.Message, StatusType.Information);
            }
            return false;
        }




        /// <summary>
        /// Goes with SupportsAbort returning false; calling this method throws instead of aborting.
        /// </summary>
        public void AbortAction(ICustomActionExecuteContext Context)
        {
            throw new Exception("The method or operation is not implemented.");
        }


        public bool SupportsAbort()
        {
            return false;
        }

        /// <summary>
        /// Nothing is checked at validation time, so problems with properties only show up when the
        /// action runs.
        /// </summary>
        bool ICustomAction.OnValidate(ICustomActionValidateContext Context)
        {
            return true;
        }

        /// <summary>
        /// Implemented by each concrete action. Throwing EWorkItemException here gets the message
        /// logged without the generic "unexpected error" prefix.
        /// </summary>
        protected abstract void DoExecute(ICustomActionExecuteContext Context);


        /// <summary>
        /// Convenience overload that opens a new connection through GetWorkItemStore before
        /// selecting items, so every call connects and authenticates again.
        /// </summary>
        protected WorkItemCollection GetWorkItems(ICustomActionExecuteContext Context)
        {
            WorkItemStore store;

            store = GetWorkItemStore(Context);

            return GetWorkItems(Context, store);
        }
    

        /// <summary>
        /// The "selectByWorkItemQuery" flag chooses between running a query and fetching one work
        /// item by ID. Both paths return a WorkItemCollection, so callers can loop over the results
        /// the same way.
        /// </summary>
        protected WorkItemCollection GetWorkItems(ICustomActionExecuteContext Context, WorkItemStore Store)
        {
            IPropertyStore props;

            props = Context.Properties;

            if (props.get_PropertyAsBoolean("selectByWorkItemQuery"))
            {
                return GetQueryResults(Store, Context);
            }
            else
            {
                return GetWorkItem(Store, Context);
            }
        }


        protected WorkItemCollection GetQueryResults(WorkItemStore Store, ICustomActionExecuteContext Context)
        {
            IPropertyStore props;
            string queryString;
            Dictionary<string, string> queryParams = new Dictionary<string, string>();
            String project;

            props = Context.Properties;

            try
            {
                project = Context.ExpandExpression(props.get_PropertyAsString("ProjectName"), true);
                // The parameter is supplied even when the query text never refers to @project.
                queryParams.Add("project", project);
            }
            catch (Exception e)
            {
                throw new EWorkItemException("Could not expand project name : " + e.Message);
            }
            
            try
            {
                queryString = Context.ExpandExpression(props.get_PropertyAsString("queryString"), true);
                // A null expansion becomes empty text so that the prefix checks below still work;
                // empty text ends up as a query over all WorkItems.
                if (queryString == null)
                {
                    queryString = "";
                }
                // The prefix tests are case-sensitive. For example, "WHERE [System.State] =
                // 'Active'" becomes "SELECT Id, State, Title FROM WorkItems WHERE [System.State] =
                // 'Active'", and "FROM WorkItems WHERE ..." only gets "SELECT Id, State, Title "
                // added in front. Text starting with "SELECT" is used unchanged, while lowercase
                // "select ..." is treated as a bare condition and also gets the prefix.
                if ((queryString.Length < 6) || (queryString.Substring(0, 6) != "SELECT"))
                {
                    if ((queryString.Length < 5) || (queryString.Substring(0, 4) != "FROM"))
                    {
                        queryString = "SELECT Id, State, Title FROM WorkItems " + queryString;
                    }
                    else
                    {
                        queryString = "SELECT Id, State, Title " + queryString;
                    }
                }
            }
            catch (Exception e)
            {
                throw new EWorkItemException("Could not expand work item query string : " + e.Message);
            }
            // The final text is logged after expansion and prefixing, so the log shows exactly
            // what was sent to the store.
            Context.SendLogMessage("Work item query : " + queryString, StatusType.Information);

            WorkItemCollection results;
            try
            {
                results = Store.Query(queryString, queryParams);
            }
            catch (Exception e)
            {
              throw new EWorkItemException("Could not execute query : " + e.Message);
            }
          
            // The count is logged before any count check, so it is visible even when the check
            // below fails the action.
            Context.SendLogMessage("Query returned " + results.Count.ToString() + " results.", StatusType.Information);

            // Optional count check. "queryFailCount" is the threshold, and "queryFailType" is cast
            // to TFailType to choose the comparison.
            if (props.get_PropertyAsBoolean("queryFail"))
            {
                bool Fail;
                int Expecting;
                string FailPart;

                Expecting = props.get_PropertyAsInteger("queryFailCount");
                FailPart = "";
                // For example, with foGreaterThan, a threshold of 10 and 12 results, this throws
                // "Failing as query has more than 10 results."; with foEquals it fails only when
                // the count matches exactly. Any unlisted value leaves Fail false, and the results
                // are returned.
                switch ((TFailType)props.get_PropertyAsInteger("queryFailType"))
                {
                    case TFailType.foGreaterThan:
                        Fail = results.Count > Expecting;
                        FailPart = "has more than ";
                        break;
                    case TFailType.foLessThan:
                        Fail = results.Count < Expecting;
                        FailPart = "has less than ";
                        break;
                    case TFailType.foEquals:
                        Fail = results.Count == Expecting;
                        FailPart = "has ";
                        break;
                    case TFailType.foNotEquals:
                        Fail = !(results.Count == Expecting);
                        FailPart = "has other than ";
                        break;
                    default:
                        Fail = false;
                        break;
                }

                if (Fail)
                {
                    throw new EWorkItemException("Failing as query " + FailPart + Expecting.ToString() + " results.");
                }
            }
           

            return results;
        }


        /// <summary>
        /// Fetches one work item by the expanded "workItemID". It can read a given revision number,
        /// or whichever revision was current at a given date, and returns the item as a collection
        /// that is never empty.
        /// </summary>
        protected WorkItemCollection GetWorkItem(WorkItemStore store, ICustomActionExecuteContext Context)
        {
            IPropertyStore props;
            int workItemID;
            int revNumber;
            BatchReadParameterCollection brpc;
            BatchReadParameter brp;

            props = Context.Properties;
            brpc = new BatchReadParameterCollection();
            brp = null;

            // -1 marks "latest revision". It stays -1 unless a revision number or a revision date
            // is selected.
            revNumber = -1;
            try
            {
                double revDate;
                DateTime asOf;
                WorkItem wi;

                // Convert.ToInt32 throws on non-numeric text, and the outer catch reports that as
                // an expansion failure.
                workItemID = Convert.ToInt32(Context.ExpandExpression(props.get_PropertyAsString("workItemID"), true));
                Context.SendLogMessage("Selecting Work Item ID " + workItemID.ToString(), StatusType.Information);
                if (props.get_PropertyAsBoolean("selectRevisionNumber"))
                {
                    revNumber = Convert.ToInt32(Context.ExpandExpression(props.get_PropertyAsString("revisionNumber"), true));
                    Context.SendLogMessage("(Revision " + revNumber.ToString() + ")", StatusType.Information);
                }
                // When both revision options are set, the date is evaluated last, and the revision
                // it gives replaces the one chosen by number.
                if (props.get_PropertyAsBoolean("selectRevisionDate"))
                {
                    revDate = props.get_PropertyAsDouble("revisionDate");
                    // The date is stored as a double and turned into a DateTime by
                    // Utils.DelphiDateTimeConvert.
                    asOf = Utils.DelphiDateTimeConvert(revDate);
                    Context.SendLogMessage("(As of " + asOf.ToString() + ")", StatusType.Information);
                    try
                    {
                        wi = store.GetWorkItem(workItemID, asOf);
                        if (wi == null)
                        {
                            throw new EWorkItemException("Work item " + workItemID.ToString() + " does not exist for this date.");
                        }
                        // Only the revision number is kept from this read; the item itself is read
                        // again below through the batch query, like in the other paths.
                        revNumber = wi.Revision;
                        Context.SendLogMessage("(Which gives revision " + revNumber.ToString() + ")", StatusType.Information);
                    }
                    catch (Exception e)
                    {
                        throw new EWorkItemException("Unable to evaluate work item " + workItemID.ToString() + " for date " + asOf.ToString() + " : " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                throw new EWorkItemException("Could not expand work item details : " + e.Message);
            }

            // Without a revision, the batch read asks for the item by ID only.
            if (revNumber == -1)
            {
                try
                {
                    brp = new BatchReadParameter(workItemID);
                }
                catch (Exception e)
                {
                    // A constructor failure whose message is exactly "id" is reported as an
                    // invalid work item ID; any other message gets the generic batch reader text.
                    if (e.Message == "id")
                    {
                        throw new EWorkItemException("The specified work item ID (" + workItemID.ToString() + ") is invalid.");
                    }
                    else
                    {
                        throw new EWorkItemException("Could not create work item batch reader : " + e.Message);
                    }
                }
            }
            else
            {
                brp = new BatchReadParameter(workItemID, revNumber);
            }
            // The collection holds only this one parameter, so the query below reads a single
            // item.
            brpc.Add(brp);

            WorkItemCollection result;
            try
            {
                // The batch query selects Id, State and Title for the requested item, at the
                // chosen revision when one was set.
                result = store.Query(brpc, "SELECT Id, State, Title FROM WorkItems");
            }
            catch (Exception e)
            {
                throw new EWorkItemException("Could not access work item : " + e.Message);
            }

            // A null or empty result becomes an exception, so callers can rely on at least one
            // item.
            if ((result == null) || (result.Count == 0))
            {
                throw new EWorkItemException("No work item with ID " + workItemID.ToString() + " was found.");
            }

            Context.SendLogMessage("Work item found.", StatusType.Information);
            
            return result;

        }



        /// <summary>
        /// Works out the server location and credentials, either from the action's own properties
        /// or from the shared options page. It then connects, authenticates and returns a new
        /// WorkItemStore. Each stage wraps its failure in EWorkItemException with a message that
        /// names that stage.
        /// </summary>
        protected WorkItemStore GetWorkItemStore(ICustomActionExecuteContext Context)
        {
            string location;
            string user;
            string pwd;
            IPropertyStore props;
            IPropertyStore extProps;
            TeamFoundationServer server;

            // Get properties pages
            props = Context.Properties;
            // The options object holds defaults shared by actions of this kind: defaultServer,
            // defaultUsername and an encrypted Token.
            extProps = Context.GetOptionsObject("Other", "Team Foundation Work Items").Properties;

            // Get server location
            {
                try
                {
                    // With "useDefaultServer" set, the action's own "serverName" is ignored.
                    if (props.get_PropertyAsBoolean("useDefaultServer") == true)
                    {
                        location = Context.ExpandExpression(extProps.get_PropertyAsString("defaultServer"), true);
                    }
                    else
                    {
                        location = Context.ExpandExpression(props.get_PropertyAsString("serverName"), true);
                    }
                }
                catch (Exception e)
                {
                    throw new EWorkItemException("The server name could not be expanded : " + e.Message);
                }
            }
           

            // Get credentials
            try
            {
                // Credentials come from the options page unless "overrideCredentials" is set. In
                // both cases the stored Token is decrypted with Context.DecryptString before it is
                // expanded.
                if (props.get_PropertyAsBoolean("overrideCredentials") == false)
                {
                    user = Context.ExpandExpression(extProps.get_PropertyAsString("defaultUsername"), true);
                    pwd = Context.ExpandExpression(Context.DecryptString(extProps.get_PropertyAsString("Token")), false);
                }
                else
                {
                    user = Context.ExpandExpression(props.get_PropertyAsString("overrideUsername"), true);
                    pwd = Context.ExpandExpression(Context.DecryptString(props.get_PropertyAsString("Token")), false);
                }
            }
            catch (Exception e)
            {
                throw new EWorkItemException("Credentials could not be expanded : " + e.Message);
            }
            

            // Create server connection
            try
            {
                // An empty user name means no explicit credentials, and the server is obtained
                // through TeamFoundationServerFactory instead.
                if (!string.IsNullOrEmpty(user))
                {
                    Context.SendLogMessage(string.Format("Connecting to server '{0}' as '{1}'...", location, user), StatusType.Information);

                    // Splits a qualified user name into user and domain. For example, "DOMAIN\bob"
                    // gives user "bob" and domain "DOMAIN", "bob@example" gives user "bob" and
                    // domain "example", and a plain "bob" keeps an empty domain. The backslash
                    // form is checked first, and only the first separator found is used.
                    string domainOrCredentialProvider = string.Empty;
                    if (user.Contains("\\"))
                    {
                        int pos = user.IndexOf("\\");
                        domainOrCredentialProvider = user.Substring(0, pos);
                        user = user.Substring(pos + 1);
                    }
                    else if (user.Contains("@"))
                    {
                        int pos = user.IndexOf("@");
                        domainOrCredentialProvider = user.Substring(pos + 1);
                        user = user.Substring(0, pos);
                    }

                    server = new TeamFoundationServer(location, new NetworkCredential(user, pwd, domainOrCredentialProvider));
                }
                else
                {
                    Context.SendLogMessage(string.Format("Connecting to server '{0}' using current credentials...", location), StatusType.Information);
                    server = TeamFoundationServerFactory.GetServer(location);
                }
            }
            catch (Exception e)
            {
                throw new EWorkItemException("Server connection failed : " + e.Message);
            }

            // Authenticate
            try
            {
                Context.SendLogMessage("Authenticating...", StatusType.Information);
                // Authenticating before the store is created means credential problems are
                // reported under their own message.
                server.Authenticate();
            }
            catch (Exception e)
            {
                throw new EWorkItemException("Authentication failed : " + e.Message);
            }

            // Return work item store
            try
            {
                return new WorkItemStore(server);
            }
            catch (Exception e)
            {
                throw new EWorkItemException("The work item store could not be retrieved : " + e.Message);
            }
        }



        /// <summary>
        /// Item.Validate returns the list of invalid fields. A null or empty list means the item is
        /// valid and the method returns normally. Otherwise each field's name and pending value is
        /// logged and the method throws, so a caller that validates before saving never saves an
        /// invalid item.
        /// </summary>
        protected void ValidateWorkItem(WorkItem Item, ICustomActionExecuteContext Context)
        {
            ArrayList validation;

            validation = Item.Validate();

            if ((validation != null) && (validation.Count > 0) )
            {
                // The count only changes the wording of the heading, singular or plural.
                if (validation.Count == 1)
                {
                    Context.SendLogMessage(string.Format("The following field has an invalid new value:"),
                                           StatusType.Information);
                }
                else
                {
                    Context.SendLogMessage(string.Format("The following {0} fields have invalid new values:", validation.Count.ToString()),
                                           StatusType.Information);
                }

                foreach (Field field in validation)
                {
                    Context.SendLogMessage(string.Format("Field Name : \"{0}\", New Value : \"{1}\"", field.Name, field.Value),
                                           StatusType.Information);
                }

                // Thrown only after every invalid field has been logged, so the log lists them
                // all.
                throw new EWorkItemException("Validation Failed.");
            }
        }



        /// <summary>
        /// Sets fields from two parallel string lists, "fields" and "values", where entry N of
        /// values belongs to entry N of fields. Each name and value is expanded, looked up on the
        /// item and converted to the field's type before it is assigned. The item is only changed
        /// in memory; saving is left to the caller.
        /// </summary>
        protected void ApplyWorkItemEdits(WorkItem Item, ICustomActionExecuteContext Context)
        {
            IPropertyStore props;
            IStringsObject fields;
            IStringsObject values;

            props = Context.Properties;
            fields = props.get_PropertyAsStrings("fields");
            values = props.get_PropertyAsStrings("values");

            try
            {
                if (fields.Count > 0)
                {
                    Context.SendLogMessage("Applying field values...", StatusType.Information);
                }
                // The loop is driven by fields.Count, so values needs at least as many entries.
                for (int index = 0; index < fields.Count; ++index)
                {
                    string fname, fvalue;

                    fname = fields.get_Strings(index);
                    fvalue = values.get_Strings(index);

                    // TryExpandExpression writes the expanded text back into fname or fvalue
                    // through ref; a false result stops the whole edit with an exception.
                    if (!Context.TryExpandExpression("Field To Set", fname, true, ref fname))
                    {
                        throw new EWorkItemException("Could not expand field name.");
                    }
                    if (!Context.TryExpandExpression("Value for field " + fname, fvalue, false, ref fvalue))
                    {
                        throw new EWorkItemException("Could not expand value for field " + fname);
                    }

                    Field currentField;
                    try
                    {
                        // Any failure of the lookup is reported as the field not being on the
                        // item.
                        currentField = Item.Fields[fname];
                    }
                    catch
                    {
                        throw new EWorkItemException("Work item does not contain field named '" + fname + "'");
                    }

                    double dblFval;
                    DateTime dtFval;
                    int intFval;

                    FieldType fType = currentField.FieldDefinition.FieldType;

                    // String, PlainText and Html values are assigned as they are. Double, DateTime
                    // and Integer values are parsed with the current culture. History and TreePath
                    // fields are rejected, and any other type is tried with the raw string after a
                    // warning.
                    switch (fType)
                    {
                        case FieldType.String:
                        case FieldType.PlainText:
                        case FieldType.Html:
                            Context.SendLogMessage("Setting field " + fname + " to '" + fvalue + "'", StatusType.Information);
                            currentField.Value = fvalue;
                            break;
                        case FieldType.Double:
                            try
                            {
                                // Only FormatException is turned into a field-specific message
                                // here. For example, an Integer value like "99999999999" raises
                                // OverflowException instead and reaches the generic catch at the
                                // end of the method.
                                dblFval = double.Parse(fvalue);
                            }
                            catch (FormatException)
                            {
                                throw new EWorkItemException("Cannot convert " + fvalue + " to fit double-formatted field " + fname);
                            }
                            Context.SendLogMessage("Setting field " + fname + " to double value " + dblFval.ToString(), StatusType.Information);
                            currentField.Value = dblFval;
                            break;
                        case FieldType.DateTime:
                            try
                            {
                                dtFval = DateTime.Parse(fvalue);
                            }
                            catch (FormatException)
                            {
                                throw new EWorkItemException("Cannot convert " + fvalue + " to fit datetime field " + fname);
                            }
                            Context.SendLogMessage("Setting field " + fname + " to DateTime value " + dtFval.ToString(), StatusType.Information);
                            currentField.Value = dtFval;
                            break;
                        case FieldType.History:
                            // Throws at the first unsupported field, so fields listed after it are
                            // left unchanged.
                            throw new EWorkItemException("Cannot set History-type field " + fname + ". This type is not supported.");
                        case FieldType.Integer:
                            try
                            {
                                intFval = int.Parse(fvalue);
                            }
                            catch (FormatException)
                            {
                                throw new EWorkItemException("Cannot convert " + fvalue + " to fit Integer-formatted field " + fname);
                            }
                            Context.SendLogMessage("Setting field " + fname + " to integer value " + intFval.ToString(), StatusType.Information);
                            currentField.Value = intFval;
                            break;
                        case FieldType.TreePath:
                            throw new EWorkItemException("Cannot set TreePath-type field " + fname + ". This type is not supported.");
                        // Fallback for field types not listed above: a warning is logged first,
                        // then the raw string is assigned.
                        default:
                            Context.SendLogMessage("Attempting to set field " + fname + " with unknown type " + currentField.FieldDefinition.FieldType.ToString() + 
                                                   " to value " + fvalue +
                                                   ". This will almost certainly fail. Please report this message to support@vendor.example.", StatusType.Warning);
                            currentField.Value = fvalue;
                            break;
                    }
                }
            }
            catch (EWorkItemException e)
            {
                // Rethrown so that messages raised inside the loop are not wrapped again by the
                // generic handler below.
                throw e;
            }
            catch (Exception e)
            {
                throw new EWorkItemException("An error occured while applying field values : " + e.Message);
            }
        }
    }
}
