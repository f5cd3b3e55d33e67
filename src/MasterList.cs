using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using NorleriaDefines;

namespace TaldaZo
{
    /// <summary>
    /// Key is the plugin type name, or PluginFullName for a proxy; it is cut to the part after the
    /// last dot unless the full-name flag is set.
    /// </summary>
    public class Plugins : KeyedCollection<string, object>
    {
		bool m_UseFullNameAsKey;
		public Plugins(bool UseFullNameAsKey)
		{
			m_UseFullNameAsKey = UseFullNameAsKey;
		}

		public Plugins()
		{
			m_UseFullNameAsKey = false;
		}
 
		protected override string GetKeyForItem(object plugin)
        {
			//as long as the key extracted from the value is unique, 
			//this will work; otherwise, an exception is thrown            

			string val ="";

			if (plugin is INorleriaPluginProxy)
			{
				var proxy = plugin as INorleriaPluginProxy;
				val =  proxy.PluginFullName;
			}
			else
			{
				val =  plugin.GetType().ToString();
			}

			if (!m_UseFullNameAsKey)
			{
				int dotPos = val.LastIndexOf('.');
				if (dotPos>0)
				{
					val = val.Substring(dotPos+1);
				}		
			}

			return val;
		}

		// Note, this should return null if no such key exists
        public object TryGetValue(string key)
        {
			object plugin = null;
			// The base Dictionary stays null until the collection holds items, so an empty
			// collection returns null here.
			if (Dictionary!=null)
			{
				Dictionary.TryGetValue(key,out plugin);
			}

			if (plugin is INorleriaPluginProxy)
			{
				var proxy = plugin as INorleriaPluginProxy;
				plugin =  proxy.CreateObject();
				// The created plug-in takes the proxy's place in the list as well as under its key.
				if (plugin !=null)
				{
					Items[Items.IndexOf(proxy)] = plugin;
					Dictionary[key] = plugin;
				}
			}

			return plugin;
		}
    }

	// To prevent dirty side-effects in returned IList<T>, use a ReadOnlyCollection<T>:

	public class ReadOnlyPlugins : System.Collections.ObjectModel.ReadOnlyCollection<object>
	{
		public ReadOnlyPlugins(IList<object> AllTheDataTheListWillEverHold) : base(AllTheDataTheListWillEverHold)
		{
		}
	}

}
