/*
 * Keeps an ordered list of data holders and surrounds every change to it, to the selection and to
 * a view-format number with a pair of events. Each Before event can veto through the AllowChange
 * flag of its ChangeEventArgs, and each After event is raised once the change is made. Selection
 * is not stored in the container but in each holder's SelectState, so the selected views are
 * rebuilt by scanning the list on every read. Subclasses can hook the same points by overriding
 * the protected On methods, which are the only places the events are raised.
 */
using System;
using NorleriaDefines;
using System.Collections.Generic;

namespace TaldaZo
{

	public class BaseDataContainer : IDataContainer
	{
        /// <summary>
        /// Order of insertion is kept, and the add methods skip any holder Contains already finds,
        /// so adding a present holder raises no events.
        /// </summary>
        private List<IDataHolder> m_DataHolders = new List<IDataHolder>();
		/// <summary>
		/// Set only by the two-argument constructor; stays null for a container built with the
		/// parameterless one.
		/// </summary>
		protected object m_VisibleContainer = null;
		protected object m_Properties = null;
		/// <summary>
		/// Starts at 0; only the ViewDataFormat setter changes it, and only after
		/// BeforeChangeViewDataFormat allows it.
		/// </summary>
		private int m_ViewDataFormat = 0;
        private string m_ContainerName = "";
		
		public string ContainerName
		{
			get{ return m_ContainerName;}
			set{ m_ContainerName = value;}
		}

		public BaseDataContainer(object VisibleContainer, object Props)
		{
			m_VisibleContainer = VisibleContainer;
			m_Properties = Props;
		}

		public BaseDataContainer()
		{
		}


        public void AddDataHolder(IDataHolder DataHolder)
        {
            // Null and duplicate holders return here without raising any event.
            if (DataHolder == null) return;
            if (m_DataHolders.Contains(DataHolder)) return;
            // A veto returns before SelectState is touched, so a refused holder is left exactly as
            // the caller passed it.
            if (!OnBeforeAddItem(DataHolder)) return;
            DataHolder.SelectState = DataSelectType.SelectedByUser;
            // Runs after the new holder is marked but before it is in the list, so only the older
            // holders are cleared and the new one ends as the selected item; if the deselect is
            // vetoed, the old selection stays as well.
            DeSelectAllDataHolders();
            m_DataHolders.Add(DataHolder);
            OnAfterAddItem(DataHolder);
        }

        /// <summary>
        /// Holders added in bulk keep whatever SelectState they carry, while every holder already
        /// in the container is deselected first.
        /// </summary>
        public void AddDataHolder(List<IDataHolder> DataHolders)
        {
            if (DataHolders == null) return;
            if (DataHolders.Count == 0) return;
            // Handlers get the whole argument list, including holders that are already present and
            // will be skipped.
            if (!OnBeforeAddItems(DataHolders)) return;
            DeSelectAllDataHolders();
            foreach (IDataHolder dh in DataHolders)
            {
                if (!m_DataHolders.Contains(dh))
                {                    
                    m_DataHolders.Add(dh);
                }
            }           
            OnAfterAddItems(DataHolders);
        }

        public void RemoveDataHolder(IDataHolder DataHolder)
        {
            // A holder not in the list returns here without raising any event.
            if (m_DataHolders.IndexOf(DataHolder) < 0) return;
            if (!OnBeforeRemoveItem(DataHolder)) return;
            m_DataHolders.Remove(DataHolder);
            OnAfterRemoveItem(DataHolder);
        }


        public void RemoveDataHolder(List<IDataHolder> DataHolders)
        {
            // Events are raised only if at least one listed holder is present; for [a, x] with
            // only a held, a is removed and both Before and After still receive the full list [a,
            // x].
            if (DataHolders == null || DataHolders.Count == 0) return;
            bool bProceed = false;
            foreach(IDataHolder dh in DataHolders)
            {
                if (!m_DataHolders.Contains(dh)) continue;
                bProceed = true;
                break;
            }
            if (!bProceed) return;
            if (!OnBeforeRemoveItems(DataHolders)) return;
            foreach (IDataHolder dh in DataHolders)
            {
                if (!m_DataHolders.Contains(dh)) continue;
                m_DataHolders.Remove(dh);
            }

            OnAfterRemoveItems(DataHolders);
        }


        /// <summary>
        /// The new holder takes the old one's position, and its SelectState is not changed.
        /// </summary>
        public void ReplaceDataHolder(IDataHolder ItemToReplaceDataHolder, IDataHolder NewItemDataHolder)
        {
            if (!m_DataHolders.Contains(ItemToReplaceDataHolder)) return;
            if (!OnBeforeReplaceItem(ItemToReplaceDataHolder, NewItemDataHolder)) return;
            // The position is looked up after the Before handlers have run; if the old holder is
            // gone by then, nothing is written but AfterReplaceItem is still raised.
            int pos = m_DataHolders.IndexOf(ItemToReplaceDataHolder);
            if (pos >= 0)
            {
                m_DataHolders[pos] = NewItemDataHolder;
            }
            OnAfterReplaceItem(ItemToReplaceDataHolder, NewItemDataHolder);
        }


        public void SelectAllDataHolders()
        {
            // Before receives null, while After receives the freshly computed SelectedDataHolders
            // collection.
            if (!OnBeforeSelectionChange(null)) return;

            foreach (IDataHolder dh in m_DataHolders)
            {
                dh.SelectState = DataSelectType.SelectedByUser;
            }
            OnAfterSelectionChange(SelectedDataHolders);
        }

        public void DeSelectAllDataHolders()
        {
            if (!OnBeforeSelectionChange(null)) return;
            foreach (IDataHolder dh in m_DataHolders)
            {
                dh.SelectState = DataSelectType.NotSelectedByUser;
            }
            OnAfterSelectionChange(null);
        }

        /// <summary>
        /// Reuses the single-item remove events with null as the item, so those handlers see a
        /// clear as a null argument; the events fire even when the list is already empty.
        /// </summary>
        public void ClearAllDataHolders()
        {
            if (!OnBeforeRemoveItem(null)) return;
            m_DataHolders.Clear();
            OnAfterRemoveItem(null);
        }

        /// <summary>
        /// Builds a new DataHolderCollection from the internal list on every read.
        /// </summary>
        public DataHolderCollection DataHolders
        {
            get { return new DataHolderCollection(m_DataHolders); }
        }

        /// <summary>
        /// Holders whose SelectState is SelectedByUser, in list order; an empty collection when
        /// none are selected.
        /// </summary>
        public DataHolderCollection SelectedDataHolders
        {
            get
            {
                List<IDataHolder> selList = new List<IDataHolder>();

                foreach (IDataHolder dh in m_DataHolders)
                {
                    if (dh.SelectState == DataSelectType.SelectedByUser)
                    {
                        selList.Add(dh);
                    }
                }
                return new DataHolderCollection(selList);
            }
        }

        /// <summary>
        /// The getter returns the first selected holder in list order, or null. The setter matches
        /// by reference only, raises no event for a holder not in the list and does not deselect
        /// the others, so with [a, b] and a selected, setting b leaves both selected and the getter
        /// still returns a.
        /// </summary>
        public IDataHolder SelectedDataHolder
        {
            get
            {
                IDataHolder retVal = null;
                foreach (IDataHolder dh in m_DataHolders)
                {
                    if (dh.SelectState == DataSelectType.SelectedByUser)
                    {
                        retVal = dh;
                        break;
                    }
                }

                return retVal;
            }
            set
            {
                IDataHolder item = null;
                foreach(IDataHolder dh in m_DataHolders)
                {
                    if ((object)dh == (object)value)
                    {
                        item = dh;
                        break;
                    }
                }
                if (item ==null) return;
                if (!OnBeforeSelectionChange(item)) return;
                item.SelectState = DataSelectType.SelectedByUser;
                OnAfterSelectionChange(item);
            }
        }

        public object VisibleContainer
        {
            get { return m_VisibleContainer; }
        }

        public object Properties
        {
            get { return m_Properties; }
        }

        public int ViewDataFormat
        {
            get
            {
                return m_ViewDataFormat;
            }
            set
            {
                // Setting the current value again raises no events.
                if (m_ViewDataFormat == value) return;
                
                // The new int is boxed as the event item, so handlers see the proposed value
                // before the field changes.
                if (!OnBeforeChangeViewDataFormat(value)) return;

                m_ViewDataFormat = value;

                OnAfterChangeViewDataFormat(value);
            }
        }

        public event ContainerEventHandler BeforeAddItem;

        /// <summary>
        /// Every On method follows this pattern: one ChangeEventArgs is shared by all subscribed
        /// handlers in order, so a later handler can overwrite an earlier veto, and the result is
        /// whatever AllowChange holds after the last one; with no subscribers the result is true.
        /// </summary>
        protected virtual bool OnBeforeAddItem(object DataItem)
        {
            bool retVal = true;
            if (BeforeAddItem != null)
            {
                
                ChangeEventArgs cea = new ChangeEventArgs(DataItem);                
                BeforeAddItem(this, cea);
                retVal = cea.AllowChange;                
            }
            return retVal;
        }

        public event ContainerEventHandler AfterAddItem;

        /// <summary>
        /// The After methods also return AllowChange, but no caller in this class uses the result,
        /// so setting it in an After handler changes nothing.
        /// </summary>
        protected virtual bool OnAfterAddItem(object DataItem)
        {
            bool retVal = true;
            if (AfterAddItem != null)
            {

                ChangeEventArgs cea = new ChangeEventArgs(DataItem);
                AfterAddItem(this, cea);
                retVal = cea.AllowChange;
            }
            return retVal;
        }

        public event ContainerEventHandler BeforeAddItems;

        protected virtual bool OnBeforeAddItems(object DataItem)
        {
            bool retVal = true;
            if (BeforeAddItems != null)
            {

                ChangeEventArgs cea = new ChangeEventArgs(DataItem);
                BeforeAddItems(this, cea);
                retVal = cea.AllowChange;
            }
            return retVal;
        }

        public event ContainerEventHandler AfterAddItems;

        protected virtual bool OnAfterAddItems(object DataItem)
        {
            bool retVal = true;
            if (AfterAddItems != null)
            {

                ChangeEventArgs cea = new ChangeEventArgs(DataItem);
                AfterAddItems(this, cea);
                retVal = cea.AllowChange;
            }
            return retVal;
        }

        public event ContainerEventHandler BeforeRemoveItem;

        protected virtual bool OnBeforeRemoveItem(object DataItem)
        {
            bool retVal = true;
            if (BeforeRemoveItem != null)
            {

                ChangeEventArgs cea = new ChangeEventArgs(DataItem);
                BeforeRemoveItem(this, cea);
                retVal = cea.AllowChange;
            }
            return retVal;
        }

        public event ContainerEventHandler AfterRemoveItem;

        protected virtual bool OnAfterRemoveItem(object DataItem)
        {
            bool retVal = true;
            if (AfterRemoveItem != null)
            {

                ChangeEventArgs cea = new ChangeEventArgs(DataItem);
                AfterRemoveItem(this, cea);
                retVal = cea.AllowChange;
            }
            return retVal;
        }

        public event ContainerEventHandler BeforeReplaceItem;

        /// <summary>
        /// Replace is the only event pair whose arguments carry both the old and the new holder.
        /// </summary>
        protected virtual bool OnBeforeReplaceItem(object OldDataItem, object NewDataItem)
        {
            bool retVal = true;
            if (BeforeReplaceItem != null)
            {

                ChangeEventArgs cea = new ChangeEventArgs(OldDataItem, NewDataItem);
                BeforeReplaceItem(this, cea);
                retVal = cea.AllowChange;
            }
            return retVal;
        }

        public event ContainerEventHandler AfterReplaceItem;

        protected virtual bool OnAfterReplaceItem(object OldDataItem, object NewDataItem)
        {
            bool retVal = true;
            if (AfterReplaceItem != null)
            {

                ChangeEventArgs cea = new ChangeEventArgs(OldDataItem, NewDataItem);
                AfterReplaceItem(this, cea);
                retVal = cea.AllowChange;
            }
            return retVal;
        }

        public event ContainerEventHandler BeforeRemoveItems;

        /// <summary>
        /// Receives the whole argument list, whether or not every holder in it is present.
        /// </summary>
        protected virtual bool OnBeforeRemoveItems(object DataItem)
        {
            bool retVal = true;
            if (BeforeRemoveItems != null)
            {

                ChangeEventArgs cea = new ChangeEventArgs(DataItem);
                BeforeRemoveItems(this, cea);
                retVal = cea.AllowChange;
            }
            return retVal;
        }

        public event ContainerEventHandler AfterRemoveItems;

        protected virtual bool OnAfterRemoveItems(object DataItem)
        {
            bool retVal = true;
            if (AfterRemoveItems != null)
            {

                ChangeEventArgs cea = new ChangeEventArgs(DataItem);
                AfterRemoveItems(this, cea);
                retVal = cea.AllowChange;
            }
            return retVal;
        }

        public event ContainerEventHandler BeforeSelectionChange;

        /// <summary>
        /// The item is null for select-all, deselect-all and the deselect during an add; it is the
        /// holder itself when set through SelectedDataHolder.
        /// </summary>
        protected virtual bool OnBeforeSelectionChange(object DataItem)
        {
            bool retVal = true;
            if (BeforeSelectionChange != null)
            {

                ChangeEventArgs cea = new ChangeEventArgs(DataItem);
                BeforeSelectionChange(this, cea);
                retVal = cea.AllowChange;
            }
            return retVal;
        }

        public event ContainerEventHandler AfterSelectionChange;

        protected virtual bool OnAfterSelectionChange(object DataItem)
        {
            bool retVal = true;
            if (AfterSelectionChange != null)
            {

                ChangeEventArgs cea = new ChangeEventArgs(DataItem);
                AfterSelectionChange(this, cea);
                retVal = cea.AllowChange;
            }
            return retVal;
        }        

        public event ContainerEventHandler BeforeChangeViewDataFormat;

        protected virtual bool OnBeforeChangeViewDataFormat(object DataItem)
        {
            bool retVal = true;
            if (BeforeChangeViewDataFormat != null)
            {

                ChangeEventArgs cea = new ChangeEventArgs(DataItem);
                BeforeChangeViewDataFormat(this, cea);
                retVal = cea.AllowChange;
            }
            return retVal;
        }

        public event ContainerEventHandler AfterChangeViewDataFormat;

        protected virtual bool OnAfterChangeViewDataFormat(object DataItem)
        {
            bool retVal = true;
            if (AfterChangeViewDataFormat != null)
            {

                ChangeEventArgs cea = new ChangeEventArgs(DataItem);
                AfterChangeViewDataFormat(this, cea);
                retVal = cea.AllowChange;
            }
            return retVal;
        }
    }
}
