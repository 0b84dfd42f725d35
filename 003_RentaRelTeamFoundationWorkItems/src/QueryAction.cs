/*
 * Selects work items through the base class's GetWorkItems and, for each item, logs a summary
 * line, logs all or chosen fields, or fills a format template and appends it to an output
 * variable. Settings are read first: the list of field names for specific logging and, for
 * formatted output, the variable name and the template. The template's {Field} placeholders are
 * parsed into a list before any item is processed. Each item takes only one branch, in the order
 * summary, then details or specific fields, then formatted output, and the variable is set once at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.ObjectModel;

using RentaRel.CustomActionApi.Interop;

using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.WorkItemTracking.Common;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace RentaRel.TeamFoundation.WorkItems
{
    public class QueryAction : BaseWorkItemAction
    {
        protected override void DoExecute(ICustomActionExecuteContext Context)
        {
            IPropertyStore props;
            WorkItemCollection items;
            string varName;
            string formatString;
            StringBuilder outputBuffer;
            ICollection<string> formatItems;
            string[] formatFieldNames;

            props = Context.Properties;

            Context.SendLogMessage("Querying for work items...", StatusType.Information);
            // Uses the overload that opens its own connection, so the query or ID lookup and any
            // optional count failure happen here.
            items = GetWorkItems(Context);

            bool logSummary = props.get_PropertyAsBoolean("logSummary");
            bool logDetails = props.get_PropertyAsBoolean("logDetails");
            bool logSpecificFields = props.get_PropertyAsBoolean("logSpecificFields");
            bool logFormattedFields = props.get_PropertyAsBoolean("logWriteFormat");

            // Extract names of fields to log if required
            //
            formatFieldNames = null;
            if (logSpecificFields)
            {
                try
                {
                    // Field names may be separated by commas or line breaks. For example,
                    // "System.State\r\nSystem.Title" becomes "System.State\r,System.Title", splits
                    // into two names, and the leftover \r is removed by Trim at lookup.
                    String logFields = Context.ExpandExpression(props.get_PropertyAsString("logFieldNames"), true).Replace('\n', ',');
                    formatFieldNames = logFields.Split(new char[] {','});
                }
                catch (Exception e)
                {
                    throw new EWorkItemException("Could not expand names of fields to log : " + e.Message);
                }
            }

            // Extract output details if required.
            //
            varName = null;
            formatString = null;
            outputBuffer = null;
            formatItems = null;
           
            if (logFormattedFields)
            {
                try
                {
                    varName = Context.ExpandExpression(props.get_PropertyAsString("outputVariable"), true);
                }
                catch (Exception e)
                {
                    throw new EWorkItemException("Could not expand variable name : " + e.Message);
                }

                try
                {
                    formatString = Context.ExpandExpression(props.get_PropertyAsString("outputFormat"), true);
                }
                catch (Exception e)
                {
                    throw new EWorkItemException("Could not expand format string : " + e.Message);
                }

                // The starting capacity is one template length per item; the buffer grows if
                // substituted values are longer.
                outputBuffer = new StringBuilder(formatString.Length * items.Count);

                Context.SendLogMessage("Writing formatted work item data to variable " + varName, StatusType.Information);

                // Extract format items
                //
                formatItems = new Collection<string>();

                // Scans the template for placeholders. For example, "{System.Id}: {System.Title};"
                // yields the items "System.Id" and "System.Title". A "{{" is collapsed to a single
                // literal "{". An empty "{}", a "{" with no "}", or a second "{" before the
                // closing "}" throws the unmatched-brace error with its position.
                int index = 0;
                // The loop ends when no further "{" is found (index -1) or the scan reaches the
                // last character.
                while ((index > -1) && (index < (formatString.Length - 1)))
                {
                    index = formatString.IndexOf('{', index);
                    int nextOpen = (index < (formatString.Length-1) ? formatString.IndexOf('{', index+1) : (-1));
                    if ( (index > -1) && (nextOpen == index+1) )
                    {
                        // Double "{" means escaped brace.
                        //
                        formatString = formatString.Remove(index,1);
                        // After Remove, the remaining "{" sits at index; stepping past it keeps it
                        // as literal text instead of starting a placeholder.
                        index++;
                    }
                    else if (index > -1)
                    {
                        int closeIndex = formatString.IndexOf('}', index + 1);
                        if ( (closeIndex > index+1) && ((nextOpen == -1) || (closeIndex < nextOpen)) )
                        {
                            formatItems.Add(formatString.Substring(index + 1, closeIndex - index - 1));
                            // Scanning resumes after the closing brace, so text between
                            // placeholders is not read again.
                            index = closeIndex + 1;
                        }
                        else
                        {
                            throw new EWorkItemException(string.Format("Error : Unmatched {{ found in format string at character {0}", index.ToString()));
                        }
                    }
                }
            }

            // Log info or retrieve values
            //
            if (logSummary || logDetails || logSpecificFields || logFormattedFields)
            {

                // Only one branch runs per item: summary first, then details or specific fields,
                // and the formatted branch only when none of those three is set. So with both
                // logSummary and logWriteFormat on, nothing is appended and the variable ends up
                // empty.
                foreach (WorkItem workItem in items)
                {
                    if (logSummary)
                    {
                        // simple summary log of id, state, title
                        //
                        Context.SendLogMessage(workItem.Id.ToString() + " (" + workItem.State.ToString() + ") : " + workItem.Title,
                                               StatusType.Information);
                    }
                    else if (logDetails || logSpecificFields)
                    {
                        Context.SendLogMessage("Id " + workItem.Id.ToString() + " (" + workItem.Title + ")",
                                               StatusType.Information);
                        Context.SendLogMessage("*".PadRight(30, '*'),
                                               StatusType.Information);

                        // logDetails takes precedence over logSpecificFields and logs every field
                        // of the item.
                        if (logDetails)
                        {
                            // full logging

                            foreach (Field field in workItem.Fields)
                            {
                                Context.SendLogMessage(field.Name + "=" + field.Value, StatusType.Information);
                            }
                        }
                        else
                        {
                            // log specified only
                            //
                            foreach (string fieldName in formatFieldNames)
                            {
                                Field field;
                                try
                                {
                                    // Names are trimmed here. A name the work item does not define
                                    // is skipped without a message, and so is a null result.
                                    field = workItem.Fields[fieldName.Trim()];
                                }
                                catch (FieldDefinitionNotExistException)
                                {
                                    continue;
                                }
                                if (field != null)
                                {
                                    Context.SendLogMessage(field.Name + "=" + field.Value, StatusType.Information);
                                }
                            }
                        }
                        Context.SendLogMessage("*".PadRight(30, '*'),
                                               StatusType.Information);
                        Context.SendLogMessage("",
                                               StatusType.Information);
                    }
                    else
                    {
                        // write out to variable
                        //
                        Context.SendLogMessage("Id " + workItem.Id.ToString() + " (" + workItem.Title + ")",
                                               StatusType.Information);
                        // Each item starts from the parsed template, in which escaped braces have
                        // already been collapsed.
                        string resultWriter = formatString;
                        foreach (string currentItem in formatItems)
                        {
                            Field field;
                            string value;

                            // Names are not trimmed here, and a null field stops the whole action
                            // with an exception.
                            field = workItem.Fields[currentItem];
                            if (field == null)
                            {
                                throw new EWorkItemException("Field " + currentItem + " not found in work item.");
                            }
                            // Null values become empty text. Every occurrence of the placeholder
                            // is replaced, and the outputs of consecutive items are appended with
                            // no separator.
                            value = (field.Value == null) ? "" : field.Value.ToString();
                            resultWriter = resultWriter.Replace("{" + currentItem + "}", value);
                        }
                        outputBuffer.Append(resultWriter);
                    }
                }

            }

            if (logFormattedFields)
            {
                // The variable is written once, after all items, with whatever the buffer
                // collected.
                Context.SetVariable(varName, outputBuffer.ToString());
                Context.SendLogMessage("Done.", StatusType.Success);
            }
        }
    }
}
