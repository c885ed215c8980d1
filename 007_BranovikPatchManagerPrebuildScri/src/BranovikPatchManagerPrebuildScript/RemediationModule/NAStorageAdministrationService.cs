/*
 * Storage administration client whose HTTP requests each close their connection after use rather
 * than staying open in the connection pool.
 */
using System;
using System.Net;
using dradaria.agent.framework.amt;

namespace dradaria.agent.module.RemediationModule
{
    class NAStorageAdministrationService : StorageAdministrationService
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(uri);
            request.KeepAlive = false;  // Don't use connection pool for N-Central
            return request;
        }
    }
}
