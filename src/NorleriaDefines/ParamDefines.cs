using System;

namespace NorleriaDefines
{
    /// <summary>
    /// Base class of the parameter objects that TaldaZo.XMLUtils saves and loads.
    /// </summary>
    public class ParamObject
    {
    }

    /// <summary>
    /// Marks a field or property of a ParamObject that XMLUtils persists.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ParamAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a field or property that XMLUtils persists, like ParamAttribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class PersistOnlyAttribute : Attribute
    {
    }
}
