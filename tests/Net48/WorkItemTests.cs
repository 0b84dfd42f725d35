/*
 * Runs the work item query, create, edit and copy actions against a private copy of an XML sample
 * store that stands in for the server. Each test builds a host, overrides properties, runs an
 * action and checks the log, host variables, or the store's contents through a follow-up query.
 * The Query helper reuses a host after a change, so later checks see what earlier runs saved.
 */
using System;
using System.IO;
using RentaRel.TeamFoundation.WorkItems;
using RentaRel.CustomActionApi.Interop;
using Xunit;

namespace Net48.Tests
{
	public class WorkItemTests
	{
		private static readonly string Sample = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/Tfs/sample-store.xml"));

		/// <summary>A fresh copy of the sample store, by query or by id, with no fields to set.</summary>
		private static Host Host(params string[] properties)
		{
			// File.Copy throws if store.xml already exists, so this relies on TempFolder giving a
			// folder without one.
			string store = Path.Combine(global::Net48.Tests.Host.TempFolder(), "store.xml");
			File.Copy(Sample, store);
			// serverName is the copied store's path. By default the query picks Active items in
			// project Alpha, and a created item's id is saved to variable Id.
			Host host = new Host(new[] { "useDefaultServer", "false", "serverName", store, "overrideCredentials", "true", "overrideUsername", "me@corp",
				"Token", "t", "selectByWorkItemQuery", "true", "ProjectName", "Alpha", "queryString", "WHERE [State] = 'Active' AND [Team Project] = @project", "queryFail", "false",
				"workItemID", "1", "selectRevisionNumber", "false", "selectRevisionDate", "false", "fields", "", "values", "", "DoValidate", "true",
				"logSummary", "false", "logDetails", "false", "logSpecificFields", "false", "logWriteFormat", "false", "SetNewWorkItemType", "false",
				"projectName", "Alpha", "workItemName", "New bug", "workItemTypeName", "Bug", "FailIfExists", "false", "EditIfExists", "false",
				"saveWorkItemId", "true", "FBVariable", "Id" });
			for (int i = 0; i < properties.Length; i += 2) host.Context.Store.set_PropertyAsString(properties[i], properties[i + 1]);
			return host;
		}

		private static string Query(Host host, string queryString)
		{
			// This changes the host's stored query and turns on the summary for every later run on
			// the same host.
			host.Context.Store.set_PropertyAsString("queryString", queryString);
			host.Context.Store.set_PropertyAsString("logSummary", "true");
			// Clearing the log first means the returned text holds only this query's output.
			host.Log.GetStringBuilder().Clear();
			Assert.True(host.Run(new QueryAction()), host.Log.ToString());
			return host.Log.ToString();
		}

		[Fact]
		public void QueryWritesFormattedItemsIntoAVariable()
		{
			// "{{" yields a literal brace, so each item renders as "{Id: Title;" and the two
			// results are concatenated.
			Host host = Host("logWriteFormat", "true", "outputVariable", "Out", "outputFormat", "{{{Id}: {Title};");
			Assert.True(host.Run(new QueryAction()), host.Log.ToString());
			Assert.Equal("{1: Crash on start;{2: Typo in help;", host.Context.Variables["Out"]);
		}

		[Fact]
		public void QueryFailsOnAnUnmatchedBraceOrTheFailCount()
		{
			// The first brace opens "Id: {Title" and never closes, so the error points at
			// character 0.
			Host host = Host("logWriteFormat", "true", "outputVariable", "Out", "outputFormat", "{Id: {Title}");
			Assert.False(host.Run(new QueryAction()));
			Assert.Contains("Error : Unmatched { found in format string at character 0", host.Log.ToString());

			// Each rule is fail type, count and expected wording. The query returns 2 items, so
			// every rule trips. Replace drops "has " so the third rule expects "Failing as query
			// has 2 results."
			foreach (string[] rule in new[] { new[] { "0", "1", "more than 1" }, new[] { "1", "3", "less than 3" }, new[] { "2", "2", "has 2" }, new[] { "3", "5", "other than 5" } })
			{
				host = Host("queryFail", "true", "queryFailType", rule[0], "queryFailCount", rule[1]);
				Assert.False(host.Run(new QueryAction()));
				Assert.Contains("Failing as query has " + rule[2].Replace("has ", "") + " results.", host.Log.ToString());
			}
			// "More than 2" with 2 results does not trip, so the run succeeds.
			host = Host("queryFail", "true", "queryFailType", "0", "queryFailCount", "2");
			Assert.True(host.Run(new QueryAction()));
		}

		[Fact]
		public void QueryByIdReadsTheChosenRevision()
		{
			// Selecting by id 1; an unknown field name in the list does not fail the run.
			Host host = Host("selectByWorkItemQuery", "false", "logSpecificFields", "true", "logFieldNames", "State\nNo Such Field");
			Assert.True(host.Run(new QueryAction()));
			Assert.Contains("State=Active", host.Log.ToString());

			// The revision date is given as a number, and the expected log shows it resolves to
			// revision 1, where State was still New.
			host = Host("selectByWorkItemQuery", "false", "logDetails", "true", "selectRevisionDate", "true", "revisionDate", "46030.5");
			Assert.True(host.Run(new QueryAction()));
			Assert.Contains("(Which gives revision 1)", host.Log.ToString());
			Assert.Contains("State=New", host.Log.ToString());

			host = Host("selectByWorkItemQuery", "false", "workItemID", "99");
			Assert.False(host.Run(new QueryAction()));
			Assert.Contains("No work item with ID 99 was found.", host.Log.ToString());
		}

		[Fact]
		public void CreateSavesTypedFieldsAndTheNewId()
		{
			// Fields and values are parallel newline-separated lists; %P% expands from the
			// variable set below, and the date and decimal strings are converted to their field
			// types.
			Host host = Host("fields", "Priority\nEstimate\nDue Date", "values", "%P%\n1.5\n2026-03-01");
			host.Context.Variables["P"] = "3";
			Assert.True(host.Run(new CreateAction()), host.Log.ToString());
			Assert.Equal("5", host.Context.Variables["Id"]);
			// The Estimate literal is spliced into the query text as '1.5'.
			string log = Query(host, "WHERE [Title] = 'New bug' AND [Priority] = 3 AND [Estimate] = @e".Replace("@e", "'1.5'"));
			Assert.Contains("Query returned 1 results.", log);

			// The same title and type already exist in Alpha after the first create, so
			// FailIfExists stops this run.
			host.Context.Store.set_PropertyAsString("FailIfExists", "true");
			Assert.False(host.Run(new CreateAction()));
			Assert.Contains("The specified work item (New bug) of type Bug already exists in this project.", host.Log.ToString());

			// The same type and title in another project is no match.
			string store = host.Context.Store.get_PropertyAsString("serverName");
			// Inserts an empty Bug type ahead of each Task type in the store file so that project
			// Beta can hold a Bug.
			File.WriteAllText(store, File.ReadAllText(store).Replace("<type name=\"Task\">", "<type name=\"Bug\" /><type name=\"Task\">"));
			// Clearing fields and values leaves only the title and type, and the new item is
			// numbered 6.
			foreach (string[] property in new[] { new[] { "projectName", "Beta" }, new[] { "fields", "" }, new[] { "values", "" } })
				host.Context.Store.set_PropertyAsString(property[0], property[1]);
			Assert.True(host.Run(new CreateAction()), host.Log.ToString());
			Assert.Equal("6", host.Context.Variables["Id"]);
		}

		[Fact]
		public void CreateRefusesBadValuesAndInvalidItems()
		{
			// Each case is a field, a value and the expected log text. In the last case the value
			// converts, but the run still fails and the log names the field and its new value.
			string[][] cases =
			{
				new[] { "Priority", "high", "Cannot convert high to fit Integer-formatted field Priority" },
				new[] { "Estimate", "lots", "Cannot convert lots to fit double-formatted field Estimate" },
				new[] { "Due Date", "someday", "Cannot convert someday to fit datetime field Due Date" },
				new[] { "History", "x", "Cannot set History-type field History. This type is not supported." },
				new[] { "Area Path", "x", "Cannot set TreePath-type field Area Path. This type is not supported." },
				new[] { "Colour", "x", "Work item does not contain field named 'Colour'" },
				new[] { "Priority", "%Nope%", "Could not expand value for field Priority" },
				new[] { "Priority", "7", "Field Name : \"Priority\", New Value : \"7\"" },
			};
			foreach (string[] c in cases)
			{
				Host host = Host("fields", c[0], "values", c[1]);
				Assert.False(host.Run(new CreateAction()));
				Assert.Contains(c[2], host.Log.ToString());
			}
		}

		[Fact]
		public void EditSavesEachQueriedItemAsANewRevision()
		{
			// Both Active items in Alpha get State Resolved.
			Host host = Host("fields", "State", "values", "Resolved");
			Assert.True(host.Run(new EditAction()), host.Log.ToString());
			Assert.Contains("Query returned 2 results.", Query(host, "WHERE [State] = 'Resolved'"));
			// Switching to id selection makes the empty query string irrelevant. Revision 3 of
			// item 1 is the one the edit saved.
			host.Context.Store.set_PropertyAsString("selectByWorkItemQuery", "false");
			host.Context.Store.set_PropertyAsString("selectRevisionNumber", "true");
			host.Context.Store.set_PropertyAsString("revisionNumber", "3");
			Assert.Contains("1 (Resolved) : Crash on start", Query(host, ""));
		}

		[Fact]
		public void CopyRetypesIntoAnotherProject()
		{
			// Copies both queried items into Beta as Tasks with Remaining Work set; a later query
			// in Beta finds 2.
			Host host = Host("SetNewWorkItemType", "true", "NewItemProject", "Beta", "NewItemType", "Task", "fields", "Remaining Work", "values", "8");
			Assert.True(host.Run(new CopyAction()), host.Log.ToString());
			Assert.Contains("Query returned 2 results.", Query(host, "WHERE [Team Project] = 'Beta' AND [Remaining Work] = '8'"));

			// An unknown destination project fails the copy before anything is saved.
			host = Host("SetNewWorkItemType", "true", "NewItemProject", "Gamma", "NewItemType", "Task");
			Assert.False(host.Run(new CopyAction()));
			Assert.Contains("Destination project Gamma not found.", host.Log.ToString());
		}

		[Fact]
		public void AnUnknownVariableFailsWithTheActionsMessage()
		{
			// The unknown variable sits inside the query text, and the action reports it with its
			// own prefix.
			Host host = Host("queryString", "WHERE [Title] = '%Nope%'");
			Assert.False(host.Run(new QueryAction()));
			Assert.Contains("Could not expand work item query string : Unknown variable 'Nope'", host.Log.ToString());
		}
	}
}
