/*
 * Read-only description of a plug-in: name, description, kind, version and an integer
 * initialization state.
 */
using NorleriaDefines;

namespace TaldaZo
{
  public interface IPluginInfo
  {
    string Name { get; }
    string Description { get; }
    PluginType Type { get; }
    string Version { get; }
    int InitializationState { get; }
  }
}
