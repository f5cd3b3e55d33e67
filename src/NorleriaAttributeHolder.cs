using System;
using System.Collections.Generic;
using NorleriaDefines;
using System.Collections;
using System.Runtime.CompilerServices;


namespace TaldaZo
{
    /// <summary>
    /// This class support a list of string attribute names and pairs values with those names.
    /// On a change to the list this class will throw the AttributeChangeHandler delegate.
    /// This delegate will handle all changes to this list, which are add, remove, change, and clear.
    /// This object can be used to track changes in the attribute list.<br />
    /// This class implements IDictionary&lt;string,object&gt;.  So it supports all the implementation of a collection of string key and object values.  In
    /// addition to the dictionary implementation it also support a delegate that allows the caller to listen to the changes that are being made.
    /// </summary>
    public class NorleriaAttributeHolder : IAttributeDictionary
    {
        /// <summary>
        /// Null until the first subscriber attaches, so each raise is guarded by a null check.
        /// </summary>
        AttributeChangeHandler AttributeChangeHandle;
        /// <summary>
        /// Default string comparer, so keys are case-sensitive and a null key throws.
        /// </summary>
        private Dictionary<string, object> m_Attribs = new Dictionary<string, object>();
        /// <summary>
        /// The second constructor allows the owner of this attribute to be held in the class.  This
        /// concept allows an object that has an attribute list to pass itself to the instantiation
        /// of this code and have the owner reference.  But it really does not cause the class
        /// code to do anything more.
        /// </summary>
        /// <param name="parent">The parent object that owns this class.</param>
        public NorleriaAttributeHolder(object parent)
        {
        }
        /// <summary>
        /// The constructor of the class
        /// </summary>
        public NorleriaAttributeHolder()
        {
        }

        /// <summary>
        /// This is the delegate for call back notification on a change to the collection.  Interested
        /// code can hook itself to this delegate to get notification of changes to the collection.
        /// </summary>
        public event AttributeChangeHandler AttributeChange
        {
            // Synchronized locks on this instance, so add and remove cannot interleave and lose a
            // handler, but raising the event is not covered by the lock.
            [MethodImpl(MethodImplOptions.Synchronized)]//Added this as a thread-safe operation
            add { AttributeChangeHandle += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]//Added this as a thread-safe operation
            remove { AttributeChangeHandle -= value; }
        }
        #region IAttributeDictionary Members
        /// <summary>
        /// Implentation of Dictionary Add
        /// </summary>
        /// <param name="key">string</param>
        /// <param name="value">object</param>
        public void Add(string key, object value)
        {
            // The change is stored before listeners run, so a handler that reads the holder
            // already sees the new value; a duplicate key throws here and raises no event.
            m_Attribs.Add(key, value);
            if (AttributeChangeHandle != null)
            {
                AttribChangeEventArgs eventArgs = new AttribChangeEventArgs(value);
                eventArgs.TypeOfChange = AttributeChangeTypes.Add;
                eventArgs.Key = key;
                AttributeChangeHandle(this, eventArgs);
            }
        }

        /// <summary>
        /// Implentation of Dictionary ContainsKey
        /// </summary>
        /// <param name="key">string</param>
        /// <returns>true/false</returns>
        public bool ContainsKey(string key)
        {
            return m_Attribs.ContainsKey(key);
        }

        /// <summary>
        /// Implentation of Dictionary Keys
        /// </summary>
        /// <value>The keys.</value>
        public ICollection<string> Keys
        {
            get { return m_Attribs.Keys; }
        }

        /// <summary>
        /// Implentation of Dictionary Remove
        /// </summary>
        /// <param name="key">string</param>
        /// <returns>true/false</returns>
        public bool Remove(string key)
        {
            // Any failure below, including a missing key or a throwing handler, is logged and
            // reported as false.
            bool retVal = true;
            try
            {
                // The indexer throws for a missing key, so removing an unknown key goes to the
                // catch and raises no event.
                Object value = m_Attribs[key];
                m_Attribs.Remove(key);
                // The entry is gone by the time handlers run; a handler that throws makes Remove
                // return false even though the removal already happened.
                if (AttributeChangeHandle != null)
                {
                    AttribChangeEventArgs eventArgs = new AttribChangeEventArgs(value);
                    eventArgs.TypeOfChange = AttributeChangeTypes.Remove;
                    eventArgs.Key = key;
                    AttributeChangeHandle(this, eventArgs);
                }
            }
            catch
            {
                retVal = false;
                Logging.LogException();
            }
            return retVal;
        }

        /// <summary>
        /// Implentation of Dictionary TryGetValue
        /// </summary>
        /// <param name="key">string</param>
        /// <param name="value">object</param>
        /// <returns>true/false</returns>
        public bool TryGetValue(string key, out object value)
        {
            bool retVal = true;
            // Dictionary.TryGetValue already sets value to its default on a miss.
            if (!m_Attribs.TryGetValue(key, out value))
            {
                value = null;
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Implentation of Dictionary Values
        /// </summary>
        /// <value>The values.</value>
        public ICollection<object> Values
        {
            get { return m_Attribs.Values; }
        }

        /// <summary>
        /// Implentation of Dictionary this[string]
        /// </summary>
        /// <value></value>
        public object this[string key]
        {
            get
            {
                return m_Attribs[key];
            }
            set
            {
                try
                {
                    // The indexer adds or overwrites, so listeners get Add for both a new key and
                    // a replaced value.
                    m_Attribs[key] = value;
                    if (AttributeChangeHandle != null)
                    {
                        AttribChangeEventArgs eventArgs = new AttribChangeEventArgs(value);
                        eventArgs.TypeOfChange = AttributeChangeTypes.Add;
                        eventArgs.Key = key;
                        AttributeChangeHandle(this, eventArgs);
                    }
                }
                catch
                {
                    // Any failure in the setter is logged and swallowed, so callers never see an
                    // exception from a set.
                    Logging.LogException();
                }
            }
        }

        #endregion

        #region ICollection<KeyValuePair<string,object>> Members

        /// <summary>
        /// Implentation of Dictionary Add
        /// </summary>
        /// <param name="item">KeyValuePair<string, object></param>
        public void Add(KeyValuePair<string, object> item)
        {
            Add(item.Key, item.Value);
        }

        /// <summary>
        /// Implentation of Dictionary Clear
        /// </summary>
        public void Clear()
        {
            m_Attribs.Clear();
            if (AttributeChangeHandle != null)
            {
                // Clear is reported as a single Remove with a null key and a null value, so
                // handlers must accept a null Key.
                AttribChangeEventArgs eventArgs = new AttribChangeEventArgs(null);
                eventArgs.TypeOfChange = AttributeChangeTypes.Remove;
                eventArgs.Key = null;
                AttributeChangeHandle(this, eventArgs);
            }
        }

        /// <summary>
        /// Implentation of Dictionary Contains
        /// </summary>
        /// <param name="item">KeyValuePair<string, object></param>
        /// <returns>true/false</returns>
        public bool Contains(KeyValuePair<string, object> item)
        {
            // Both the key and the value must match.
            return ((ICollection<KeyValuePair<string, object>>)m_Attribs).Contains(item);
        }


        /// <summary>
        /// Implentation of Dictionary CopyTo
        /// </summary>
        /// <param name="array">KeyValuePair<string, object>[]</param>
        /// <param name="arrayIndex">int</param>
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            // The caller's array must have room from arrayIndex for Count entries, or the write
            // runs past its end.
            foreach (KeyValuePair<string, object> keyVal in m_Attribs)
            {
                array[arrayIndex++] = new KeyValuePair<string, object>(keyVal.Key, keyVal.Value);
            }
        }

        /// <summary>
        /// Implentation of Dictionary Count
        /// </summary>
        /// <value>The count.</value>
        public int Count
        {
            get { return m_Attribs.Count; }
        }

        /// <summary>
        /// Implentation of Dictionary IsReadOnly
        /// </summary>
        /// <value></value>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Implentation of Dictionary Remove
        /// </summary>
        /// <param name="item">KeyValuePair<string, object></param>
        /// <returns>true/false</returns>
        public bool Remove(KeyValuePair<string, object> item)
        {
            return Remove(item.Key);
        }

        #endregion

        #region IEnumerable<KeyValuePair<string,object>> Members

        /// <summary>
        /// Implentation of Dictionary IEnumerator
        /// </summary>
        /// <returns>IEnumerator<KeyValuePair<string, object>>/returns>
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Enumerating while a handler or other code changes the holder throws, as with any
            // Dictionary.
            return m_Attribs.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_Attribs.GetEnumerator();
        }

        #endregion
    }
}
