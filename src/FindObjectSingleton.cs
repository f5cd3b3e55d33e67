/*
 * Holds the single shared set of loaded plugin objects for the process. LoadAllPlugins scans one
 * folder for .dll files and creates an instance of every type that carries an attribute whose
 * short name is NorleriaPlugin. The static lookups then filter that set by interface name or fetch
 * one object by key. A result for ICommandInterface is cached and dropped whenever a load adds a
 * plugin type.
 */
using System;
using System.Reflection;
using NorleriaDefines;
using System.Collections.Generic;


namespace TaldaZo
{

    public sealed class FindObjectSingleton
	{
		#region Private Members

		/// <summary>
		/// Cache used only for the "ICommandInterface" name (case-insensitive); LoadAssembly resets
		/// it to null on any successful load so the next request rebuilds it.
		/// </summary>
		private Plugins m_CommandInterfaceDictionary = null;

		/// <summary>
		/// Keys are full type names, or a proxy's PluginFullName; a second object with the same key
		/// makes Add throw, which LoadAssembly catches and logs as a failed create.
		/// </summary>
		private Plugins mObjectsLoaded = new Plugins(true);

		#endregion
		#region Construction
		private FindObjectSingleton()
		{
		}

        /// <summary>
		/// Singleton Pattern
		/// </summary>
		public static readonly FindObjectSingleton Instance = new FindObjectSingleton();

		#endregion

		#region Public Methods

		/// <summary>
		/// Matches Type.Name exactly, so the name has no namespace and is case-sensitive; each
		/// plugin is added at most once, even when it implements several interfaces with that name.
		/// </summary>
		public static ReadOnlyPlugins InterfaceList(string InterfaceName)
		{
			var plugins = new List<object>();

			foreach (object PluginObj in Instance.mObjectsLoaded)
			{
				var T = PluginObj.GetType();
				var ts = T.GetInterfaces();
				
				foreach(Type t in ts)
				{
					if (t.Name.Equals(InterfaceName))
					{
						plugins.Add(PluginObj);
						break;
					}
				}
			}

			return new ReadOnlyPlugins(plugins);
		}

		public static ReadOnlyPlugins AllPlugins
		{
			get 
			{
				var plugins = new List<object>(Instance.mObjectsLoaded);			
				return new ReadOnlyPlugins(plugins);
			}
		}

		// Note that names are the object type names
		public static object ByName(string ObjectType)
		{
			// Since mObjectsLoaded uses full names, ObjectType must include the namespace, e.g.
			// "TaldaZo.PluginManager"; an unknown key yields null, and a proxy is swapped for the
			// object it creates.
			return Instance.FindObjectInMasterList(ObjectType);
		}

		/// <summary>
		/// Scans only the top level of the folder and returns true if any DLL yielded a matching
		/// type; a folder that cannot be read is logged and leaves the result false.
		/// </summary>
		public bool LoadAllPlugins(string SpecifiedPath)
		{
			bool Retval = false;
			var info = new System.IO.DirectoryInfo(SpecifiedPath);
			try
			{
                var fi = info.GetFiles();

                foreach (System.IO.FileInfo nextFile in fi)
				{
					// Case-insensitive, so ".DLL" files are loaded too.
					if (String.Compare(nextFile.Extension,".dll",true)==0) //If .DLL
					{
						// Load Assembly For C# decendents
						if (LoadAssembly(nextFile.FullName, "NorleriaPlugin")) Retval = true;
						
					}
				}
			}
			catch(SystemException)
			{
				Logging.LogException();
			}

			return Retval;
		}

		private object FindObjectInMasterList(string ObjectType)
		{
			return mObjectsLoaded.TryGetValue(ObjectType);
		}

		/// <summary>
		/// Files that are not .NET assemblies are skipped before loading. For every type, the text
		/// after the last dot of each attribute's ToString must equal AttributeName exactly. The
		/// result turns true on a match even if creating that instance fails, and at most one
		/// instance is added per type.
		/// </summary>
		private bool LoadAssembly(string AssemblyName, string AttributeName)
		{
			bool Retval = false;
			bool IsADotNetDLL = false;

			IsADotNetDLL = IsDotNetDLL.IsDotNetDll(AssemblyName);
			if (!IsADotNetDLL) return Retval;
			
			try
			{
				// Try to load it
				var DLL = System.Reflection.Assembly.LoadFrom(AssemblyName);

				var At = DLL.GetTypes();

				foreach(Type AType in At)
				{

					var ats = System.Attribute.GetCustomAttributes(AType);

					foreach (System.Attribute at in ats)
					{
						var fn = at.ToString();
						int dotPos = fn.LastIndexOf('.');
						if (dotPos>0)
						{
							fn = fn.Substring(dotPos+1);
						}
						if (fn == AttributeName)
						{
							try
							{
								object InterfaceObj = DLL.CreateInstance(AType.FullName);
								mObjectsLoaded.Add(InterfaceObj);
							}
							catch(Exception)
							{
								Logging.LogException(" Could not create " + AType.FullName + " in asy: " + AssemblyName);								
							}

							Retval = true;
							break;
						}
					} 
				} 
				
			}
			catch(SystemException)
			{
				// A SystemException, such as a failure inside GetTypes, forces the result back to
				// false.
				Retval = false;
				Logging.LogException("LoadAssembly failed:"+ AssemblyName);
			}
			catch(Exception)
			{
				Logging.LogException("LoadAssembly failed:" + AssemblyName);
			}

			if (Retval)
			{
				// A new plugin type may add command interfaces, so the cached list is dropped.
				m_CommandInterfaceDictionary = null;
			}

			return Retval;
		}

		/// <summary>
		/// Builds a new Plugins keyed by short type name, so two matching types with the same short
		/// name in different namespaces make Add throw here. Only the ICommandInterface result is
		/// stored and reused; every other name is rebuilt on each call.
		/// </summary>
		public Plugins GetDictionaryOfInterface(string strInterfaceName)
		{
			Plugins retval = null;
			bool bSaveOff = false;
			if (String.Compare(strInterfaceName,"ICommandInterface",true,System.Globalization.CultureInfo.InvariantCulture )==0)
			{
				if (m_CommandInterfaceDictionary!=null) 
				{
					retval = m_CommandInterfaceDictionary;
				}
				else
				{
					bSaveOff = true;
				}
				
			}


			if (retval == null)
			{
				retval = new Plugins(false);

				var l = InterfaceList(strInterfaceName);

				foreach(object o in l)
				{
					retval.Add(o);
				}

				if (bSaveOff)
				{
					m_CommandInterfaceDictionary = retval;
				}
			}

			return retval;
		}
		
		#endregion
	}

}
