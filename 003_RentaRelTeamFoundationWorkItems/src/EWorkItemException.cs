/*
 * Marks an expected failure whose message BaseWorkItemAction.OnExecute logs exactly as given.
 */
using System;

namespace RentaRel.TeamFoundation.WorkItems
{
    public class EWorkItemException : Exception
    {
        public EWorkItemException(string Message) : base(Message)
        {

        }
    }
}
