/*
 * Creates a work item of a configured type in a configured project; when an item with the same
 * title already exists, it either fails or edits that item instead. After connecting through
 * GetWorkItemStore, it resolves the project and the type and, if asked, checks for an existing
 * item. It then applies field values with ApplyWorkItemEdits, optionally validates, saves, and can
 * store the item's Id in a variable. Failures before the save are raised as EWorkItemException, so
 * the base class logs them and reports failure.
 */
using System;
using System.Collections.Generic;

using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.WorkItemTracking.Common;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

using RentaRel.CustomActionApi.Interop;

namespace RentaRel.TeamFoundation.WorkItems
{
    public class CreateAction : BaseWorkItemAction
    {

        protected override void DoExecute(ICustomActionExecuteContext Context)
        {

            IPropertyStore props;
            WorkItemStore workItemStore;
            WorkItem newItem;
            // Set when an existing item is reused. It skips creating a new item and skips the "new
            // work item saved" message.
            bool editOnly = false;

            props = Context.Properties;
            newItem = null;

            // Get server url & credentials 

            {
                Context.SendLogMessage("Connecting to work item store...", StatusType.Information);
                workItemStore = GetWorkItemStore(Context);
            }

            // retrieve project etc

            {
                Project project;
                WorkItemType itemType;
                string projectName, newItemName, itemTypeName;

                // Expand names of project, item, item type
                {
                    try
                    {
                        projectName = Context.ExpandExpression(props.get_PropertyAsString("projectName"), true);
                        newItemName = Context.ExpandExpression(props.get_PropertyAsString("workItemName"), true);
                        itemTypeName = Context.ExpandExpression(props.get_PropertyAsString("workItemTypeName"), true);
                    }
                    catch (Exception e)
                    {
                        throw new EWorkItemException("Could not expand new work item parameters : " + e.Message);
                    }
                }

                // Get project
                {
                    Context.SendLogMessage("Retrieving project " + projectName, StatusType.Information);
                    // A null project is reported as not found. Write rights are checked up front,
                    // so the action fails before any fields are touched.
                    project = workItemStore.Projects[projectName];
                    if (project == null)
                    {
                        throw new EWorkItemException("The project " + projectName + " was not found in the work item store.");
                    }
                    if (!project.HasWorkItemWriteRights)
                    {
                        throw new EWorkItemException("You do not have write permissions for this project.");
                    }
                }

                // Get item type
                {
                    Context.SendLogMessage("Finding work item type " + itemTypeName, StatusType.Information);
                    // A null type is reported as not found in this project.
                    itemType = project.WorkItemTypes[itemTypeName];
                    if (itemType == null)
                    {
                        throw new EWorkItemException("The item type " + itemTypeName + " was not found in the work item project.");
                    }

                    // When both flags are set and a match exists, FailIfExists wins because it is
                    // tested first.
                    bool failIfExists = props.get_PropertyAsBoolean("FailIfExists");
                    bool editIfExists = props.get_PropertyAsBoolean("EditIfExists");

                    // The existing-item check matches on project, work item type and title.
                    if (failIfExists || editIfExists)
                    {
                        Context.SendLogMessage("Checking to see if work item already exists...", StatusType.Information);
                        // A match needs the same project, the same work item type name and an
                        // exactly equal title, all passed as query parameters.
                        String query = "SELECT Id FROM WorkItems " +
                                       "WHERE [Team Project] = @project " +
                                       "AND [Work Item Type] = @itemType " +
                                       "AND [Title] = @title";
                        Dictionary<string, string> queryParams = new Dictionary<string, string>();
                        queryParams.Add("project", project.Name);
                        queryParams.Add("itemType", itemTypeName);
                        queryParams.Add("title", newItemName);
                        // QueryCount decides whether a match exists; the full query runs only when
                        // there is one.
                        if (workItemStore.QueryCount(query, queryParams) > 0)
                        {
                            if (failIfExists)
                            {
                                throw new EWorkItemException("The specified work item (" + newItemName + ") of type " + itemTypeName + " already exists in this project.");
                            }
                            else
                            {
                                Context.SendLogMessage("Work item already exists. Editing fields only.", StatusType.Warning);
                                editOnly = true;
                                // If several items match, the first one returned is edited. Open
                                // is called on it before fields are changed.
                                newItem = workItemStore.Query(query, queryParams)[0];
                                Context.SendLogMessage("Existing work item has Id " + newItem.Id, StatusType.Information);
                                newItem.Open();
                            }
                        }
                    }

                    // Create new work item
                    if (!editOnly)
                    {
                        Context.SendLogMessage("Creating new work item...", StatusType.Information);
                        // The title comes from "workItemName". ApplyWorkItemEdits runs afterwards
                        // and can overwrite it if Title is among the listed fields.
                        newItem = new WorkItem(itemType);
                        newItem.Title = newItemName;
                        Context.SendLogMessage("Saving new work item to store...", StatusType.Information);
                    }
                }
            }

            // Apply work item edits

            ApplyWorkItemEdits(newItem, Context);

            // Check validity (if required)
            if (props.get_PropertyAsBoolean("DoValidate"))
            {
                // Validation runs after the edits so that the pending values are checked; a
                // failure throws before Save.
                ValidateWorkItem(newItem, Context);
            }

            // Save item
            newItem.Save();

            // For an edited existing item, only the earlier warning and Id message are logged.
            if (!editOnly)
            {
                Context.SendLogMessage("New work item saved with Id " + newItem.Id, StatusType.Success);
            }

            if (props.get_PropertyAsBoolean("saveWorkItemId"))
            {
                // Runs after Save, so the value stored in the variable named by "FBVariable" is
                // the same Id reported in the log above.
                Context.SetVariable(props.get_PropertyAsString("FBVariable"), newItem.Id);
            }

        }
    }
}
