using System;
using System.Collections.Generic;

namespace NorleriaDefines
{
    /// <summary>
    /// A dictionary of named attribute values, such as TaldaZo.NorleriaAttributeHolder.
    /// </summary>
    public interface IAttributeDictionary : IDictionary<string, object>
    {
    }

    public enum AttributeChangeTypes
    {
        Add,
        Remove
    }

    public delegate void AttributeChangeHandler(object sender, AttribChangeEventArgs e);

    /// <summary>
    /// The key, the value and the kind of one attribute change.
    /// </summary>
    public class AttribChangeEventArgs : EventArgs
    {
        private object m_Value;
        private string m_Key;
        private AttributeChangeTypes m_TypeOfChange;

        public AttribChangeEventArgs(object Value)
        {
            m_Value = Value;
        }

        public object Value
        {
            get { return m_Value; }
        }

        public string Key
        {
            get { return m_Key; }
            set { m_Key = value; }
        }

        public AttributeChangeTypes TypeOfChange
        {
            get { return m_TypeOfChange; }
            set { m_TypeOfChange = value; }
        }
    }
}
