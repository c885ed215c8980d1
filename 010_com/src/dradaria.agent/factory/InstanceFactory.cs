/*
 * Loads module classes from DLLs in a modules folder beside the base directory, downloading a
 * missing DLL first. Loaded assemblies are cached by file name and created instances by class
 * name. Both static Hashtables are read and written only inside a lock on assemblyMap.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using log4net;

namespace dradaria.agent.factory
{
	public class InstanceFactory
	{
		private static Hashtable assemblyMap = new Hashtable();
		private static Hashtable instanceMap = new Hashtable();
		/// <summary>
		/// Relative to the parent of the application base directory; the trailing separator lets a
		/// file name be appended directly.
		/// </summary>
		private static string LIB_DIRECTORY = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\modules\\");
		private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(InstanceFactory)));

		public static NBaseModule GetInstanceOfClass(string serviceID)
		{
			throw new Exception("Method not yet implemented");
		}

		public static NBaseModule GetInstanceOfClass(string assemblyName, string className)
		{
			NBaseModule nBaseModule = null;
			lock (assemblyMap)
			{
				if (Logger.IsDebugEnabled)
				{
					Logger.Debug("Inside lock");
				}
				// Instances are cached by class name alone, so a later call with the same class
				// name returns the cached object whatever assemblyName it passes.
				nBaseModule = instanceMap[className] as NBaseModule;
				if (nBaseModule == null)
				{
					Assembly assembly = assemblyMap[assemblyName] as Assembly;
					if (assembly == null)
					{
						string text = LIB_DIRECTORY + assemblyName;
						// The download path comes from ServiceToDllMap, and the file is fetched to
						// the exact path that LoadFrom then reads.
						if (!File.Exists(text))
						{
							string downloadPath = ServiceToDllMap.Instance.getDownloadPath(assemblyName);
							if (Logger.IsInfoEnabled)
							{
								Logger.InfoFormat("Preparing to download dll {0} from {1}", text, downloadPath);
							}
							FileDownloader.DownloadFromServer(downloadPath, text);
						}
						if (Logger.IsInfoEnabled)
						{
							Logger.Info("Preparing to load Dll: " + text);
						}
						assembly = Assembly.LoadFrom(text);
						assemblyMap.Add(assemblyName, assembly);
						if (Logger.IsInfoEnabled)
						{
							Logger.Info("Successfully loaded Dll: " + assemblyName);
						}
					}
					// The class name is matched case-insensitively, and a missing type throws
					// instead of returning null.
					Type type = assembly.GetType(className, throwOnError: true, ignoreCase: true);
					if (type != null)
					{
						if (Logger.IsInfoEnabled)
						{
							Logger.Info("Preparing to retrieve singleton instance of : " + className);
						}
						BindingFlags bindingAttr = BindingFlags.Instance | BindingFlags.Public | BindingFlags.CreateInstance;
						// CreateInstance with no arguments runs the public parameterless
						// constructor. The result becomes null if the object is not an
						// NBaseModule.
						nBaseModule = type.InvokeMember(type.Name, bindingAttr, null, null, null) as NBaseModule;
						instanceMap.Add(className, nBaseModule);
						if (Logger.IsInfoEnabled)
						{
							Logger.Info("Successfully retrieved singleton instance of : " + className);
						}
					}
				}
				if (Logger.IsDebugEnabled)
				{
					Logger.Debug("Leaving critical section and releasing lock");
				}
			}
			return nBaseModule;
		}
	}
}
