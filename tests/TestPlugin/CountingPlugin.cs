using System.Collections.Generic;
using NorleriaDefines;
using TaldaZo;

namespace TestPlugin
{
    /// <summary>
    /// A plug-in for the tests: it records each hook the host calls on it.
    /// </summary>
    [NorleriaPlugin]
    public class CountingPlugin : IPlugInInitializeInterface
    {
        public static readonly List<string> Calls = new List<string>();

        public void InitializeBeforeSystemRunning(object ContextObject) { Calls.Add("BeforeRunning " + ContextObject); }
        public void InitializeAfterSystemRunning(object ContextObject) { Calls.Add("AfterRunning " + ContextObject); }
        public void ShutDownWhileSystemRunning(object ContextObject) { Calls.Add("WhileRunning " + ContextObject); }
        public void ShutDownAfterSystemStopped(object ContextObject) { Calls.Add("AfterStopped " + ContextObject); }
    }
}
