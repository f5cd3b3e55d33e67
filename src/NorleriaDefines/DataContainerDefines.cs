using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace NorleriaDefines
{
    /// <summary>
    /// A container of data holders, such as TaldaZo.BaseDataContainer.
    /// </summary>
    public interface IDataContainer
    {
    }

    /// <summary>
    /// One data item with its display flags, file details and attributes.
    /// </summary>
    public interface IDataHolder
    {
        DataSelectType SelectState { get; set; }
        object Data { get; set; }
        string Filename { get; set; }
        int Index { get; set; }
        bool FileSupportsMultipleItems { get; set; }
        bool Library { get; set; }
        DateTime DateTime { get; set; }
        bool FileFolder { get; set; }
        bool Image { get; set; }
        bool CollapsedFolder { get; set; }
        string ToolTip { get; set; }
        IAttributeDictionary Attributes { get; }
    }

    /// <summary>
    /// An object that makes a deep copy of itself.
    /// </summary>
    public interface ICreateAble
    {
        object Clone();
    }

    public enum DataSelectType
    {
        NotSelectedByUser,
        SelectedByUser
    }

    /// <summary>
    /// Read-only view of a list of data holders.
    /// </summary>
    public class DataHolderCollection : ReadOnlyCollection<IDataHolder>
    {
        public DataHolderCollection(List<IDataHolder> DataHolders) : base(DataHolders)
        {
        }
    }

    public delegate void ContainerEventHandler(object sender, ChangeEventArgs e);

    /// <summary>
    /// The item a container change is about, or the old and the new item of a replace. A
    /// "before" handler vetoes the change by setting AllowChange to false.
    /// </summary>
    public class ChangeEventArgs : EventArgs
    {
        private object m_DataItem;
        private object m_NewDataItem;
        private bool m_AllowChange = true;

        public ChangeEventArgs(object DataItem)
        {
            m_DataItem = DataItem;
        }

        public ChangeEventArgs(object OldDataItem, object NewDataItem)
        {
            m_DataItem = OldDataItem;
            m_NewDataItem = NewDataItem;
        }

        /// <summary>
        /// The item, or the old item of a replace.
        /// </summary>
        public object DataItem
        {
            get { return m_DataItem; }
        }

        public object NewDataItem
        {
            get { return m_NewDataItem; }
        }

        public bool AllowChange
        {
            get { return m_AllowChange; }
            set { m_AllowChange = value; }
        }
    }
}
