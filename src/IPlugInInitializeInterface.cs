/*
 * Plug-in lifecycle hooks called around system start and shutdown, each receiving an untyped
 * context object.
 */
namespace TaldaZo
{
  public interface IPlugInInitializeInterface
  {
    void InitializeBeforeSystemRunning(object ContextObject);
    void InitializeAfterSystemRunning(object ContextObject);
    void ShutDownWhileSystemRunning(object ContextObject);
    void ShutDownAfterSystemStopped(object ContextObject);
  }
}
