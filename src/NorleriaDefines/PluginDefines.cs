using System;

namespace NorleriaDefines
{
    /// <summary>
    /// Marks the plug-in classes that TaldaZo.PluginManager creates from a plug-in folder.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NorleriaPlugin : Attribute
    {
    }

    /// <summary>
    /// Stands in a plug-in list for a plug-in that is created on first use.
    /// </summary>
    public interface INorleriaPluginProxy
    {
        string PluginFullName { get; }
        object CreateObject();
    }

    /// <summary>
    /// Objects that a deep copy shares by reference instead of copying.
    /// </summary>
    public interface IDoNotDeepCopy
    {
    }

    /// <summary>
    /// The kind of plug-in that IPluginInfo reports; each plug-in names its own values.
    /// </summary>
    public enum PluginType
    {
    }
}
