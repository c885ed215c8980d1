using System;
using System.Collections;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
    /// <summary>The module map from the server's ListModules: for each service id, the module (dll, class,
    /// scheduler type, version, download path, SHA1 digest) that runs its tasks.</summary>
    public class ServiceToDllMap
    {
        private static readonly AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ServiceToDllMap)));

        private static readonly ServiceToDllMap instance = new ServiceToDllMap();

        public static ServiceToDllMap Instance { get { return instance; } }

        // service id (int) -> T_MMS_Module; replaced as a whole on update
        private Hashtable moduleMap = new Hashtable();

        private ServiceToDllMap()
        {
        }

        /// <summary>True once a module list has been received from the server.</summary>
        public bool IsUpdated { get; private set; }

        public void UpdateModuleMap(T_MMS_Module[] modules)
        {
            if (modules == null)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("UpdateModuleMap: no module list received, keeping the current map.");
                }
                return;
            }

            Hashtable map = new Hashtable();
            foreach (T_MMS_Module module in modules)
            {
                if (module != null && module.ServiceID.HasValue)
                {
                    map[module.ServiceID.Value] = module;
                }
            }
            moduleMap = map;
            IsUpdated = true;

            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("UpdateModuleMap: {0} services mapped.", map.Count);
            }
        }

        /// <summary>A copy of the map: service id (int) -> T_MMS_Module.</summary>
        public Hashtable getModuleMap()
        {
            return (Hashtable)moduleMap.Clone();
        }

        private T_MMS_Module GetModule(int serviceId)
        {
            return (T_MMS_Module)moduleMap[serviceId];
        }

        private T_MMS_Module GetModule(string fileName)
        {
            foreach (T_MMS_Module module in moduleMap.Values)
            {
                if (string.Equals(module.Filename, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    return module;
                }
            }
            return null;
        }

        /// <returns>the dll name of the service's module, or null when the service is not mapped</returns>
        public string getFileName(int serviceId)
        {
            T_MMS_Module module = GetModule(serviceId);
            return module == null ? null : module.Filename;
        }

        public string getClassName(int serviceId)
        {
            T_MMS_Module module = GetModule(serviceId);
            return module == null ? null : module.ClassName;
        }

        public string getSchedulerType(int serviceId)
        {
            T_MMS_Module module = GetModule(serviceId);
            return module == null ? null : module.SchedulerType;
        }

        /// <returns>the server path the module dll is downloaded from, or null when no service uses that dll</returns>
        public string getDownloadPath(string fileName)
        {
            T_MMS_Module module = GetModule(fileName);
            return module == null ? null : module.DownloadPath;
        }

        public string getSHA1digest(string fileName)
        {
            T_MMS_Module module = GetModule(fileName);
            return module == null ? null : module.SHA1Digest;
        }

        public string getModuleInfo(int serviceId)
        {
            T_MMS_Module module = GetModule(serviceId);
            if (module == null)
            {
                return string.Format("ServiceID: {0} is not mapped", serviceId);
            }
            return string.Format("ServiceID: {0}\r\nFile: {1}\r\nClass: {2}\r\nVersion: {3}\r\nScheduler: {4}\r\nDownloadPath: {5}\r\nSHA1: {6}",
                serviceId, module.Filename, module.ClassName, module.Version, module.SchedulerType, module.DownloadPath, module.SHA1Digest);
        }
    }
}
