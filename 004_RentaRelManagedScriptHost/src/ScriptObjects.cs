/*
 * Adapts COM access interfaces from the host into plain .NET objects that scripts can use. The
 * static TryWrap methods look up known entries in an IVSScriptParamCollection. They replace each
 * raw access interface with a wrapper under the same name and leave entries that are missing or of
 * another type untouched. The trigger file wrappers forward every property read to the interface.
 * VariablesWrapper presents host variables as an IDictionary and rereads the name list from the
 * host on each query, so it holds no copy of names or values.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace RentaRel.ManagedScriptHost
{
    /// <summary>
    /// Each property calls through to the access interface on every read; nothing is cached.
    /// </summary>
    public class TriggerFileWrapper
    {
        private IVSTriggerFileAccess _triggerFile;

        public TriggerFileWrapper(IVSTriggerFileAccess  access)
	    {
            _triggerFile = access;
	    }  

        public string FileName
        {
            get { return _triggerFile.GetFileName(); }
        }
        public string Action
        {
            get { return _triggerFile.GetAction(); }
        }
        public string UserName
        {
            get { return _triggerFile.GetUserName(); }
        }
        public string Version
        {
            get { return _triggerFile.GetVersion(); }
        }
        public string Comment
        {
            get { return _triggerFile.GetComment(); }
        }
        public override string ToString()
        {
            return _triggerFile.ToString();
        }


	}

    public class TriggerFilesWrapper
    {
        private IVSTriggerFilesAccess _triggerFiles;

        public TriggerFilesWrapper(IVSTriggerFilesAccess access)
        {
            _triggerFiles = access;
        }

        public string FileName
        {
            get { return _triggerFiles.GetFileName(); }
        }

        public int Count
        {
            get { return _triggerFiles.GetCount(); }
        }

        public string TriggerName
        {
            get { return _triggerFiles.GetTriggerName(); }
        }


        /// <summary>
        /// Wraps the item the host returns for index, or returns null when the host returns null;
        /// index handling is left entirely to GetItem.
        /// </summary>
        public TriggerFileWrapper Items(int index)
        {
            IVSTriggerFileAccess res = _triggerFiles.GetItem(index);
            if (res != null)
                return new TriggerFileWrapper(res);
            else
                return null;
        }

        public override string ToString()
        {
            return _triggerFiles.ToString();
        }

        /// <summary>
        /// A second call leaves the entry alone, because the stored value is then a
        /// TriggerFilesWrapper, which does not implement IVSTriggerFilesAccess. Removing the entry
        /// before adding it keeps a single entry under the same name.
        /// </summary>
        public static void TryWrapFBTriggerFiles(IVSScriptParamCollection scriptparams)
        {
            if (scriptparams.Contains("FBTriggerFiles"))
            {
                object itm = scriptparams.GetParameterValue("FBTriggerFiles");
                if (itm is IVSTriggerFilesAccess)
                {
                    scriptparams.RemoveByName("FBTriggerFiles");
                    scriptparams.Add("FBTriggerFiles", new TriggerFilesWrapper(itm as IVSTriggerFilesAccess));
                }
            }

        }

    }

    public class VariablesWrapper : IDictionary
    {
        IVSScriptVariablesAccess _access;


        public VariablesWrapper(IVSScriptVariablesAccess access)
        {
            _access = access;
        }

        /// <summary>
        /// Takes a snapshot of the variable names when created and fetches each value from the host
        /// only when Value or Entry is read.
        /// </summary>
        class VariableEnumerator : IDictionaryEnumerator
        {
            VariablesWrapper _parent;
            IEnumerator _keyEnumerator;

            public VariableEnumerator(VariablesWrapper parent)
            {
                _parent = parent;
                _keyEnumerator = parent.GetVariableNames().GetEnumerator();
            }

            #region IDictionaryEnumerator Members

            public DictionaryEntry Entry
            {
                get { return new DictionaryEntry(Key, Value); }
            }

            public object Key
            {
                get { return _keyEnumerator.Current; }
            }

            public object Value
            {
                get { return _parent.GetVariable(_keyEnumerator.Current as string); }
            }

            #endregion

            #region IEnumerator Members

            public object Current
            {
                get { return Entry; }
            }

            public bool MoveNext()
            {
                return _keyEnumerator.MoveNext();
            }

            public void Reset()
            {
                _keyEnumerator.Reset();
            }

            #endregion
        }



        /// <summary>
        /// Applies the same replace-by-name step to both FBVariables and ATVariables, each
        /// independently of whether the other exists.
        /// </summary>
        public static void TryWrapFBVariables(IVSScriptParamCollection scriptparams)
        {
            if (scriptparams.Contains("FBVariables"))
            {
                object itm = scriptparams.GetParameterValue("FBVariables");
                if (itm is IVSScriptVariablesAccess)
                {
                    scriptparams.RemoveByName("FBVariables");
                    scriptparams.Add("FBVariables", new VariablesWrapper(itm as IVSScriptVariablesAccess));
                }
            }

            // wrap project variables too           
            if (scriptparams.Contains("ATVariables"))
            {
                object itm = scriptparams.GetParameterValue("ATVariables");
                if (itm is IVSScriptVariablesAccess)
                {
                    scriptparams.RemoveByName("ATVariables");
                    scriptparams.Add("ATVariables", new VariablesWrapper(itm as IVSScriptVariablesAccess));
                }
            }
        }


        #region ScriptVariableHelpers
        public object GetVariable(string name)
        {
            return _access.GetVariable(name);
        }

        public void SetVariable(string name, object value)
        {
            _access.SetVariable(name, value);
        }

        /// <summary>
        /// The host returns the names as one string with line breaks between them. Splitting on
        /// either CR or LF and dropping empty entries turns "A\r\nB\r\n" into ["A", "B"].
        /// </summary>
        private string[] GetVariableNames()
        {
            return _access.GetVariableList().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        #endregion

        #region IDictionary Members

        /// <summary>
        /// Adding, clearing and removing entries all throw; the set of variables is fixed by the
        /// host.
        /// </summary>
        public void Add(object key, object value)
        {
            throw new Exception("Cannot add a variable via script at runtime.");
        }

        public void Clear()
        {
            throw new Exception("Cannot clear variables namespace.");
        }

        /// <summary>
        /// Keys that are not strings are never found, and string keys must match a name exactly by
        /// ordinal comparison.
        /// </summary>
        public bool Contains(object key)
        {
            if (!(key is string))
                return false;
            string[] names = GetVariableNames();
            return Array.IndexOf<string>(names, (string)key) > -1;
        }

        public IDictionaryEnumerator GetEnumerator()
        {
            return new VariableEnumerator(this);
        }

        public bool IsFixedSize
        {
            get { return true; }
        }

        /// <summary>
        /// Reports read-only and fixed-size, while the indexer setter still writes values to
        /// existing names through SetVariable.
        /// </summary>
        public bool IsReadOnly
        {
            get { return true; }
        }

        public ICollection Keys
        {
            get { return GetVariableNames(); }
        }

        public void Remove(object key)
        {
            throw new Exception("Cannot remove a variable at runtime.");
        }

        public ICollection Values
        {
            // is typically only used for debugging so we don't implement
            get { throw new Exception("Cannot enumerate variable values."); }
        }

        /// <summary>
        /// Keys are converted with ToString, so a null key throws NullReferenceException before the
        /// host is called.
        /// </summary>
        public object this[object key]
        {
            get { return GetVariable(key.ToString()); }
            set { SetVariable(key.ToString(), value); }
        }

        #endregion
        #region ICollection Members

        /// <summary>
        /// Copies the variable names, not DictionaryEntry pairs, into the target array.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            GetVariableNames().CopyTo(array, index);
        }

        /// <summary>
        /// Fetches and splits the full name list from the host on every read.
        /// </summary>
        public int Count
        {
            get { return GetVariableNames().Length; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public object SyncRoot
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        #endregion
        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new VariableEnumerator(this);
        }

        #endregion
    }
}
