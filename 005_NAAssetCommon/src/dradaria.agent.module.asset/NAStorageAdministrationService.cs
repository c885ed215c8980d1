/*
 * Makes the storage administration service build each web request as an HttpWebRequest with
 * KeepAlive off, so no connection is reused.
 */
namespace dradaria.agent.module.asset
{
    using dradaria.agent.framework.amt;
    using System;
    using System.Net;

    internal class NAStorageAdministrationService : StorageAdministrationService
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            HttpWebRequest webRequest = (HttpWebRequest)base.GetWebRequest(uri);
            webRequest.KeepAlive = false;
            return webRequest;
        }
    }
}
