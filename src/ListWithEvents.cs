using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TaldaZo
{
    /// <summary>
    /// This class is a list that fires an event when the list gets changed.
    /// </summary>
    /// <typeparam name="AType"></typeparam>
    public class ListWithEvents<AType> : IList<AType>, IComparable
    {
        /// <summary>
        /// Handlers receive this wrapper, not the inner list, so changes they make go through the
        /// events again.
        /// </summary>
        private List<AType> m_TheList = new List<AType>();
        private BeforeListChangedHandler BeforeHandle;
        private AfterListChangedHandler AfterHandle;

        /// <summary>
        /// This is the call back called before the list changes
        /// </summary>
        public event BeforeListChangedHandler OnBeforeListChangedHandler
        {
            // Synchronized locks this instance for add and remove only; the handlers are invoked
            // outside any lock.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { BeforeHandle += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { BeforeHandle -= value; }
        }

        /// <summary>
        /// This is the call back called after the list is changed.
        /// </summary>
        public event AfterListChangedHandler OnAfterListChangedHandler
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { AfterHandle += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { AfterHandle -= value; }
        }
        #region IList<AType> Members
        /// <summary>
        /// Returns the index of the item in the list.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public int IndexOf(AType item)
        {
            return m_TheList.IndexOf(item);
        }

        /// <summary>
        /// Insert a new item at a location in the list.
        /// </summary>
        /// <param name="index">location</param>
        /// <param name="item">item element</param>
        public void Insert(int index, AType item)
        {
            // Before handlers run while the list still holds the old contents, and After handlers
            // run once the change has happened.
            if (BeforeHandle != null)
                BeforeHandle(this, ListChangeTypes.Insert, index);
            m_TheList.Insert(index, item);
            if (AfterHandle != null)
                AfterHandle(this, ListChangeTypes.Insert, index);
        }

        /// <summary>
        /// Remove an item at a specific index location
        /// </summary>
        /// <param name="index"></param>
        public void RemoveAt(int index)
        {
            // An out-of-range index still raises the before event, then RemoveAt throws and the
            // after event is skipped.
            if (BeforeHandle != null)
                BeforeHandle(this, ListChangeTypes.Remove, index);
            m_TheList.RemoveAt(index);
            if (AfterHandle != null)
                AfterHandle(this, ListChangeTypes.Remove, index);
        }

        /// <summary>
        /// This is the index into the item list.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public AType this[int index]
        {
            get
            {
                return m_TheList[index];
            }
            set
            {
                if (BeforeHandle != null)
                    BeforeHandle(this, ListChangeTypes.AtIndexChange, index);
                m_TheList[index] = value;
                if (AfterHandle != null)
                    AfterHandle(this, ListChangeTypes.AtIndexChange, index);
            }
        }

        #endregion

        #region ICollection<AType> Members

        /// <summary>
        /// Add an item at the end of the list
        /// </summary>
        /// <param name="item"></param>
        public void Add(AType item)
        {
            if (BeforeHandle != null)
                BeforeHandle(this, ListChangeTypes.Add, -1);
            m_TheList.Add(item);
            if (AfterHandle != null)
                AfterHandle(this, ListChangeTypes.Add, -1);
        }

        /// <summary>
        /// Clear out the item list
        /// </summary>
        public void Clear()
        {
            if (BeforeHandle != null)
                BeforeHandle(this, ListChangeTypes.Clear, -1);
            m_TheList.Clear();
            if (AfterHandle != null)
                AfterHandle(this, ListChangeTypes.Clear, -1);
        }

        /// <summary>
        /// is a specific item in the list
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Contains(AType item)
        {
            return m_TheList.Contains(item);
        }

        /// <summary>
        /// copy the list of items to an array
        /// </summary>
        /// <param name="array"></param>
        /// <param name="arrayIndex"></param>
        public void CopyTo(AType[] array, int arrayIndex)
        {
            m_TheList.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Count the items kept in this list.
        /// </summary>
        public int Count
        {
            get { return m_TheList.Count; }
        }

        /// <summary>
        /// Whether the underlying list is read only.
        /// </summary>
        public bool IsReadOnly
        {
            get { return ((IList<AType>)m_TheList).IsReadOnly; }
        }

        /// <summary>
        /// Remove an item from this list.
        /// </summary>
        /// <param name="item">The item to remove.</param>
        /// <returns>True/false</returns>
        public bool Remove(AType item)
        {
            // IndexOf gives -1 for an item that is not present, yet both events still fire with -1
            // and Remove then returns false.
            int index = m_TheList.IndexOf(item);
            if (BeforeHandle != null)
                BeforeHandle(this, ListChangeTypes.Remove, index);
            bool retVal = m_TheList.Remove(item);
            if (AfterHandle != null)
                AfterHandle(this, ListChangeTypes.Remove, index);
            return retVal;
        }

        /// <summary>
        /// Generic functions for enumeration.
        /// </summary>
        /// <returns>An IEnumerator with the list items</returns>
        public IEnumerator<AType> GetEnumerator()
        {
            return m_TheList.GetEnumerator();
        }


        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((System.Collections.IEnumerable)m_TheList).GetEnumerator();
        }

        #endregion

        #region IComparable Members

        /// <summary>
        /// The is a comparison between this list and another.
        /// </summary>
        /// <param name="obj">The object being tested</param>
        /// <returns>0 if equal, otherwise 1</returns>
        public int CompareTo(object obj)
        {
            // Returns only 0 or 1, never a negative value, so this tests equality and cannot be
            // used to order lists.
            int retVal = 0;
            ListWithEvents<AType> theList = obj as ListWithEvents<AType>;
            if (theList == null)
            {
                retVal = 1;
            }
            else
            {
                if (theList.Count != Count)
                {
                    retVal = 1;
                }
                else
                {
                    for (int x = 0; x < Count; x++)
                    {
                        AType theType = m_TheList[x];
                        AType theValue = theList[x];
                        // Elements are matched by position; a pair that is not IComparable,
                        // including null, counts as different.
                        if (theType is IComparable && theValue is IComparable)
                        {
                            IComparable compType = (IComparable)theType;
                            IComparable compValue = (IComparable)theValue;
                            if (compType.CompareTo(compValue) == 0) continue;
                            else
                            {
                                retVal = 1;
                                break;
                            }
                        }
                        else
                        {
                            retVal = 1;
                            break;
                        }
                    }
                }
            }

            return retVal;
        }

        #endregion
    }
}
