/*
 * Gives each PluginManager instance the same view of the shared FindObjectSingleton registry, with
 * extra filters by attribute and by class name. It also forwards the four
 * IPlugInInitializeInterface lifecycle calls to each loaded plugin that implements that interface.
 */
using System;
using NorleriaDefines;

namespace TaldaZo
{
	public class PluginManager : IPlugInInitializeInterface
	{
		public PluginManager()
		{
			// Reading Instance makes sure the shared registry exists; the method does nothing else
			// either way.
			if (FindObjectSingleton.Instance != null) return;
		}

		public void LoadPlugins(string pluginLocation)
		{
			// The success flag from LoadAllPlugins is dropped, so failures show up only in the
			// log.
			FindObjectSingleton.Instance.LoadAllPlugins(pluginLocation);
		}

		public ReadOnlyPlugins PluginList
		{
			get { return FindObjectSingleton.AllPlugins; }
		}

		public ReadOnlyPlugins InterfaceList(string InterfaceName)
		{
			return FindObjectSingleton.InterfaceList(InterfaceName);
		}

		/// <summary>
		/// Uses the same rule as plugin loading: the text after the last dot of the attribute's
		/// ToString must equal AttributeName, and each plugin is listed at most once.
		/// </summary>
		public ReadOnlyPlugins AttributeList(string AttributeName)
		{
			var plugins = new System.Collections.Generic.List<object>();
			foreach(object PluginObj in PluginList)
			{
				var ats = System.Attribute.GetCustomAttributes(PluginObj.GetType());
				foreach(System.Attribute at in ats)
				{
					var fn = at.ToString();
					int dotPos = fn.LastIndexOf('.');
					if (dotPos>0)
					{
						fn = fn.Substring(dotPos+1);
					}
					if (fn == AttributeName)
					{
						plugins.Add(PluginObj);
						break;
					}
				}
			}

			var rp = new ReadOnlyPlugins(plugins);
			return rp;
		}

		// Note that strings are the object type names
		public static object FindByObjectName(string ObjectType)
		{
			return FindObjectSingleton.ByName(ObjectType);
		}

		/// <summary>
		/// A dot in the argument switches to full-name matching, so "TaldaZo.PluginManager" is
		/// compared to the whole type name, while "PluginManager" is compared only to the text
		/// after its last dot.
		/// </summary>
		public ReadOnlyPlugins FindByObjectClassName(string strClassName)
		{
			var plugins = new System.Collections.Generic.List<object>();
			bool bUseFullName = false;
			if (strClassName.Contains(".")) bUseFullName = true;

			foreach (object PluginObj in PluginList)
			{

				string Pn = PluginObj.GetType().ToString();
				string fn = Pn;
				
				if (!bUseFullName)
				{
					var dotpos = fn.LastIndexOf('.');
					if (dotpos >0)
					{
						fn = fn.Substring(dotpos+1);
					}
				}
				
				if (fn == strClassName)
					plugins.Add(PluginObj);
			}

			var l = new ReadOnlyPlugins(plugins);
			return l;
		}

		/// <summary>
		/// Returns a new instance of the first matching plugin's type through Activator, not the
		/// registered object itself, which needs a public parameterless constructor; null when
		/// nothing matches.
		/// </summary>
		public object CreatePluginObjectByClassName(string ClassName)
		{
			object oplugin = null;
			var l =  FindByObjectClassName(ClassName);
			if (l!=null)
			{
				if (l.Count>0) oplugin = l[0];
			}


			if (oplugin !=null)
			{
				var T = oplugin.GetType();
				var o =  System.Activator.CreateInstance(T);
				return o;
			}
						
			return null;
		}

		/// <summary>
		/// Same lookup as CreatePluginObjectByClassName, but returns the type of the first match
		/// without creating anything.
		/// </summary>
		public Type GetPluginTypeByClassName(string ClassName)
		{
			object oplugin = null;
			var l =  FindByObjectClassName(ClassName);
			if (l!=null)
			{
				if (l.Count>0) oplugin = l[0];
			}


			if (oplugin !=null)
			{
				var T = oplugin.GetType();
			
				return T;
			}
						
			return null;

		}

		public Plugins GetDictionaryOfInterface(string strInterfaceName)
		{
			return FindObjectSingleton.Instance.GetDictionaryOfInterface(strInterfaceName);
		}

        #region IPlugInInitializeInterface implementation
        /// <summary>
        /// Calls each plugin in registry order; a SystemException from one is logged and the loop
        /// goes on, while any other exception stops the loop and reaches the caller.
        /// </summary>
        public void InitializeBeforeSystemRunning(object ContextObject)
        {
            var xRPC = PluginList;
            foreach (object anRPC in xRPC)
            {
                try
                {
                    var x = anRPC as IPlugInInitializeInterface;
                    if (x != null) x.InitializeBeforeSystemRunning(ContextObject);
                }
                catch (SystemException)
                {
                    Logging.LogException();
                }

            }
        }

        /// <summary>
        /// Same fan-out and error handling as InitializeBeforeSystemRunning, for the stage after
        /// the system is running.
        /// </summary>
        public void InitializeAfterSystemRunning(object ContextObject)
        {
            var xRPC = PluginList;
            foreach (object anRPC in xRPC)
            {
                try
                {
                    var x = anRPC as IPlugInInitializeInterface;
                    if (x != null) x.InitializeAfterSystemRunning(ContextObject);
                }
                catch (SystemException)
                {
                    Logging.LogException();
                }

            }
        }

        /// <summary>
        /// Same fan-out and error handling, for shutdown while the system is still running.
        /// </summary>
        public void ShutDownWhileSystemRunning(object ContextObject)
        {
            var xRPC = PluginList;
            foreach (object anRPC in xRPC)
            {
                try
                {
                    var x = anRPC as IPlugInInitializeInterface;
                    if (x != null) x.ShutDownWhileSystemRunning(ContextObject);
                }
                catch (SystemException)
                {
                    Logging.LogException();
                }

            }
        }

        /// <summary>
        /// Same fan-out and error handling, for the final stage after the system has stopped.
        /// </summary>
        public void ShutDownAfterSystemStopped(object ContextObject)
        {
            var xRPC = PluginList;
            foreach (object anRPC in xRPC)
            {
                try
                {
                    var x = anRPC as IPlugInInitializeInterface;
                    if (x != null) x.ShutDownAfterSystemStopped(ContextObject);
                }
                catch (SystemException)
                {
                    Logging.LogException();
                }

            }
        }
        #endregion
    }
}
