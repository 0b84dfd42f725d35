/*
 * Collects script constants as name and value pairs in the order they are added; duplicate names
 * are kept, because AddConstant appends without checking.
 */
using System.Collections.Generic;

namespace RentaRel.ManagedScriptHost
{
    public class ScriptConstantList : IVSScriptConstantList
    {
        private List<KeyValuePair<string, object>> _constants = new List<KeyValuePair<string, object>>();

        public void Clear()
        {
            _constants.Clear();
        }

        public void AddConstant(string Name, object Value)
        {
           _constants.Add(new KeyValuePair<string,object>(Name, Value));            
        }

        /// <summary>
        /// Returns the backing list itself rather than a copy.
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> List
        {
            get
            {                
                return _constants;
                
            }

           
        }
    }

}
