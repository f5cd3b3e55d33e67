/*
 * Stores one data object together with file-related flags, a file name, an index, a tooltip, a
 * timestamp, an attribute dictionary and a select state, behind the IDataHolder interface.
 * CloneTo, Clone and CopyTo all produce a copy by routing through CopyTo, which clones the data
 * object where possible and copies every other field onto the target holder.
 */
using System;
using NorleriaDefines;
using System.Collections.Generic;

namespace TaldaZo
{
	public class DataVectorHolder : IDataHolder, ICreateAble
	{
        private object m_DataObject = null;
        private int m_Index = 0;
        private bool m_Image = false;
        private bool m_FileSupportsMultipleItems = false;
        private bool m_FileFolder = false;
        private bool m_CollapsedFolder = false;
        private bool m_Library = false;
        protected object m_Properties = null;
        private string m_Filename = "";
        private string m_ToolTip = "";
        /// <summary>
        /// Defaults to the local time at which the holder was constructed.
        /// </summary>
        private DateTime m_DateTime = DateTime.Now;
        private NorleriaAttributeHolder m_Attributes = new NorleriaAttributeHolder();
        /// <summary>
        /// New holders start unselected; BaseDataContainer reads and writes this through
        /// SelectState.
        /// </summary>
        private DataSelectType m_SelectState = DataSelectType.NotSelectedByUser;
	
		public DataVectorHolder()
		{
		}

        /// <summary>
        /// Fills a freshly created DataVectorHolder through CopyTo.
        /// </summary>
        public void CloneTo(out IDataHolder AClone)
        {
            AClone = new DataVectorHolder();
            CopyTo(AClone);
            
        }

        /// <summary>
        /// Copies this holder's state onto an existing target, which can be any IDataHolder.
        /// </summary>
        public void CopyTo(IDataHolder TargetHolder)
        {
            // The data object is cloned only when it implements ICreateAble; otherwise the
            // target's Data is left as it was, not cleared or shared.
            var o = m_DataObject as ICreateAble;
            if (o != null)
            {
                object obj = null;
                obj = o.Clone();
                TargetHolder.Data = obj;
            }


            TargetHolder.SelectState = m_SelectState;

            TargetHolder.Filename = m_Filename;
            TargetHolder.Index = this.m_Index;
            TargetHolder.FileSupportsMultipleItems = this.m_FileSupportsMultipleItems;
            TargetHolder.Library = this.m_Library;
            TargetHolder.DateTime = this.m_DateTime;
            TargetHolder.FileFolder = this.m_FileFolder;
            TargetHolder.Image = this.m_Image;
            TargetHolder.CollapsedFolder = this.m_CollapsedFolder;
            TargetHolder.ToolTip = this.m_ToolTip;

            // The target's attributes are cleared first so it ends with exactly this holder's
            // keys; the values are added as the same object references, not copies.
            TargetHolder.Attributes.Clear();
            foreach (KeyValuePair<string, object> kp in m_Attributes)
            {
                TargetHolder.Attributes.Add(kp.Key, kp.Value);
            }
        }
      

        /// <summary>
        /// Builds the target through CreateNewObject, then fills it with CopyTo.
        /// </summary>
        public object Clone()
        {
            var d = CreateNewObject() as DataVectorHolder;

            CopyTo(d);
           
            return d;
        }

        public object CreateNewObject()
        {
            return new DataVectorHolder();
        }


        /// <summary>
        /// Returns the live dictionary, so callers such as CopyTo change this holder's attributes
        /// directly.
        /// </summary>
        public IAttributeDictionary Attributes
        {
            get
            {
                return m_Attributes;
            }
        }

        public object Data
        {
            get
            {
                return m_DataObject;
            }
            set
            {
                m_DataObject = value;
            }
        }

        public DateTime DateTime
        {
            get
            {
                return m_DateTime;
            }
            set
            {
                m_DateTime = value;
            }
        }

        public bool FileFolder
        {
            get
            {
                return m_FileFolder;
            }
            set
            {
                m_FileFolder = value;
            }
        }

        public bool Image
        {
            get
            {
                return m_Image;
            }
            set
            {
                m_Image = value;
            }
        }


        public bool CollapsedFolder
        {
            get
            {
                return m_CollapsedFolder;
            }
            set
            {
                m_CollapsedFolder = value;
            }
        }

        public bool FileSupportsMultipleItems
        {
            get
            {
                return m_FileSupportsMultipleItems;
            }
            set
            {
                m_FileSupportsMultipleItems = value;
            }
        }

        public string Filename
        {
            get
            {
                return m_Filename;
            }
            set
            {
                m_Filename = value;
            }
        }

        public int Index
        {
            get
            {
                return m_Index;
            }
            set
            {
                m_Index = value;
            }
        }

        public bool Library
        {
            get
            {
                return m_Library;
            }
            set
            {
                m_Library = value;
            }
        }

        public DataSelectType SelectState
        {
            get
            {
                return m_SelectState;
            }
            set
            {
                m_SelectState = value;
            }
        }

        public string ToolTip
        {
            get
            {
                return m_ToolTip;
            }
            set
            {
                m_ToolTip = value;
            }
        }

        public object Properties
        {
            get { return m_Properties; }
        }
	}
}
