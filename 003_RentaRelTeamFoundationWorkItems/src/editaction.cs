/*
 * Opens each queried work item, applies the configured edits, and saves it in place, one item at a
 * time. This action has no validation step and does not wrap save errors, so an exception from one
 * item stops the rest.
 */
using RentaRel.CustomActionApi;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.TeamFoundation.WorkItems
{
	public class EditAction : BaseWorkItemAction
	{
		protected override void DoExecute(ICustomActionExecuteContext Context)
		{
			WorkItemCollection collection = GetWorkItems(Context);
			if (collection.Count > 1)
				Context.SendLogMessage("Editing " + collection.Count.ToString() + " items...", StatusType.Information);

			for (int i = 0; i < collection.Count; i++)
			{
				WorkItem wi = collection[i];
				Context.SendLogMessage("Editing item " + wi.Title + " (ID " + wi.Id + ")", StatusType.Information);
				// The item is opened for editing before any field is changed.
				wi.Open();
				ApplyWorkItemEdits(wi, Context);
				wi.Save();
			}

			Context.SendLogMessage("Finished editing.", StatusType.Success);
		}
	}
}
