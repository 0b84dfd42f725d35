/*
 * Copies each work item returned by a query into a new work item, applies the configured edits,
 * optionally validates it, and saves it. If "SetNewWorkItemType" is on, every copy takes a
 * destination type looked up in a named project; otherwise it keeps the source item's type. The
 * store is fetched once and used both for the query and for resolving the destination. A failure
 * partway through stops the loop, and copies saved before it remain.
 */
using System;

using RentaRel.CustomActionApi;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.TeamFoundation.WorkItems
{
	public class CopyAction : BaseWorkItemAction
	{
		protected override void DoExecute(ICustomActionExecuteContext Context)
		{
			IPropertyStore Properties = Context.Properties;

			Context.SendLogMessage("Querying for work item(s) to copy...", StatusType.Information);
			WorkItemStore store = GetWorkItemStore(Context);
			WorkItemCollection collection = GetWorkItems(Context, store);
			// An empty result is only a warning; nothing is resolved or saved.
			if (collection.Count == 0)
			{
				Context.SendLogMessage("No work items to copy.", StatusType.Warning);
				return;
			}
			else if (collection.Count > 1)
				Context.SendLogMessage("Query returned " + collection.Count + " work items to copy.", StatusType.Information);

			bool SetNewWorkItemType = Properties.get_PropertyAsBoolean("SetNewWorkItemType");
			WorkItemType NewItemType = null;
			if (SetNewWorkItemType)
			{
				string NewItemProject = null;
				string NewItemTypeName = null;
				try
				{
					// Both names pass through expression expansion, and any failure there is
					// rethrown with only the inner message kept.
					NewItemProject = Context.ExpandExpression(Properties.get_PropertyAsString("NewItemProject"), true);
					NewItemTypeName = Context.ExpandExpression(Properties.get_PropertyAsString("NewItemType"), true);
				}
				catch (Exception excp)
				{
					throw new EWorkItemException("Could not expand new project/type properties : " + excp.Message);
				}
				// The project and type are resolved before any copy is made, so a bad name aborts
				// the run with nothing saved.
				Project project = store.Projects[NewItemProject];
				if (project == null)
					throw new EWorkItemException("Destination project " + NewItemProject + " not found.");		
				NewItemType = project.WorkItemTypes[NewItemTypeName];
				if (NewItemType == null)
					throw new EWorkItemException("Destination work item type " + NewItemTypeName + " does not exist in project " + NewItemProject);
			}

			bool DoValidate = Properties.get_PropertyAsBoolean("DoValidate");
			foreach (WorkItem workItem in collection)
			{
				Context.SendLogMessage("Copying " + workItem.Title + " (Id " + workItem.Id + ")", StatusType.Information);

				WorkItem newItem;
				if (SetNewWorkItemType)
					newItem = workItem.Copy(NewItemType);
				else
					newItem = workItem.Copy();

				// Edits go onto the unsaved copy before validation, so validation checks the
				// edited values.
				ApplyWorkItemEdits(newItem, Context);

				if (DoValidate)
					ValidateWorkItem(newItem, Context);

				try
				{
					newItem.Save();	
					Context.SendLogMessage("Copied with Id " + newItem.Id, StatusType.Information);
				}
				catch (Exception excp)
				{
					// The save error is wrapped, which ends the loop; items after this one are not
					// copied.
					throw new EWorkItemException("Could not save new work item copy : \n" + excp.Message); 
				}
			}

			Context.SendLogMessage("Done.", StatusType.Success);
		}
	}
}
