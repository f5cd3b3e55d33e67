/*
 * Checks PluginManager against the plugins folder beside the test binaries, and the Plugins list
 * against a proxy that creates its object on demand. The first test loads the folder once. It then
 * reaches the single plug-in through every lookup the manager offers, through
 * XMLUtils.GetTypeFromNode, and through the four lifecycle calls, which the plug-in records in a
 * static Calls list. The second test counts the proxy's CreateObject calls to show that the object
 * is made once and then kept.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using NorleriaDefines;
using Xunit;

namespace TaldaZo.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Both files are written again on each call, overwriting any earlier copy, so loading must
        /// skip them and still find exactly one plug-in.
        /// </summary>
        private static string PluginFolder()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins");
            // A native library and a file that is no program at all lie beside the plug-in.
            File.Copy("/bin/true", Path.Combine(folder, "native.dll"), true);
            File.WriteAllText(Path.Combine(folder, "notes.DLL"), "not a program");
            return folder;
        }

        [Fact]
        public void PluginsLoadFromAFolderAndAreFoundEveryWay()
        {
            var manager = new PluginManager();
            manager.LoadPlugins(PluginFolder());

            // Only CountingPlugin is expected in PluginList; native.dll and notes.DLL must not be
            // loaded as plug-ins.
            object plugin = Assert.Single(manager.PluginList);
            Assert.Equal("TestPlugin.CountingPlugin", plugin.GetType().FullName);
            Assert.Same(plugin, Assert.Single(manager.InterfaceList("IPlugInInitializeInterface")));
            Assert.Empty(manager.InterfaceList("IPlugInMenuInterface"));
            Assert.Same(plugin, Assert.Single(manager.AttributeList("NorleriaPlugin")));
            // FindByObjectName is static and takes the full name. FindByObjectClassName accepts
            // either the bare class name or the full name, and returns nothing for the same class
            // name under another namespace.
            Assert.Same(plugin, PluginManager.FindByObjectName("TestPlugin.CountingPlugin"));
            Assert.Same(plugin, Assert.Single(manager.FindByObjectClassName("CountingPlugin")));
            Assert.Same(plugin, Assert.Single(manager.FindByObjectClassName("TestPlugin.CountingPlugin")));
            Assert.Empty(manager.FindByObjectClassName("Other.CountingPlugin"));
            Assert.Equal(plugin.GetType(), manager.GetPluginTypeByClassName("CountingPlugin"));
            // Each call makes a new instance of the plug-in type; an unknown class name gives
            // null.
            object created = manager.CreatePluginObjectByClassName("CountingPlugin");
            Assert.NotSame(plugin, created);
            Assert.IsType(plugin.GetType(), created);
            Assert.Null(manager.CreatePluginObjectByClassName("Missing"));
            Assert.Same(plugin, manager.GetDictionaryOfInterface("IPlugInInitializeInterface")["CountingPlugin"]);

            // A file of the old format names the class under a namespace that is no assembly.
            var doc = new XmlDocument();
            doc.LoadXml("<PARAM TYPE=\"OldFormat.CountingPlugin\" />");
            Assert.Equal(plugin.GetType(), XMLUtils.GetTypeFromNode(doc.DocumentElement));

            // Calls is a public static field read by reflection. Clearing it first keeps entries
            // from earlier use out of the check.
            var calls = (IList)plugin.GetType().GetField("Calls", BindingFlags.Public | BindingFlags.Static).GetValue(null);
            calls.Clear();
            manager.InitializeBeforeSystemRunning("ctx");
            manager.InitializeAfterSystemRunning("ctx");
            manager.ShutDownWhileSystemRunning("ctx");
            manager.ShutDownAfterSystemStopped("ctx");
            // Each lifecycle call reaches the plug-in once, with the given context, in the order
            // it was made.
            Assert.Equal(new[] { "BeforeRunning ctx", "AfterRunning ctx", "WhileRunning ctx", "AfterStopped ctx" }, calls);
        }

        /// <summary>
        /// Counts its CreateObject calls and gives Reports.Printer as its full name, so lookups by
        /// the short name Printer can be tested.
        /// </summary>
        private class LazyProxy : INorleriaPluginProxy
        {
            public int Created;
            public string PluginFullName { get { return "Reports.Printer"; } }
            public object CreateObject() { Created++; return new StringBuilder("made"); }
        }

        [Fact]
        public void ProxyStandsInUntilItsPluginIsFirstAskedFor()
        {
            var proxy = new LazyProxy();
            var plugins = new Plugins();
            plugins.Add(proxy);

            // TryGetValue finds the proxy by the last part of its full name and creates the object
            // on the first request. Later requests return that same object, so Created stays at 1.
            object first = plugins.TryGetValue("Printer");
            Assert.IsType<StringBuilder>(first);
            Assert.Same(first, plugins.TryGetValue("Printer"));
            Assert.Equal(1, proxy.Created);
            Assert.Null(plugins.TryGetValue("Missing"));
            Assert.Null(new Plugins().TryGetValue("Printer"));

            // Remove takes the same short name and leaves the list empty.
            Assert.True(plugins.Remove("Printer"));
            Assert.Empty(plugins);
        }
    }
}
