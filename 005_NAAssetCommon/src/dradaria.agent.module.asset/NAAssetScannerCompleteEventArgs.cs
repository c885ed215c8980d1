using System;
using System.Net;

namespace dradaria.agent.module.asset
{
    /// <summary>
    /// Holds the outcome of one scanned address. Every handler of an event receives the same
    /// instance, so a handler that sets either property changes what later handlers see.
    /// </summary>
    public class NAAssetScannerCompleteEventArgs : EventArgs
    {
        #region constructors

        /// <summary>
        /// Both arguments are stored as given without checks, so a null address or a status outside
        /// the documented values can pass through.
        /// </summary>
        public NAAssetScannerCompleteEventArgs(IPAddress ipaddr, string status)
        {
            m_ipaddr = ipaddr;
            m_strStatus = status;
        }

        #endregion constructors

        #region fields

        private string m_strStatus;

        private IPAddress m_ipaddr;

        #endregion fields

        #region properties

        /// <summary>
        /// The status of the scan completion.
        /// 
        /// "SUCCESS" : The scan has completed without any error.
        /// "IP_FAILED" : The scan has failed. The device can not be pinged.
        /// "ICMP_ERROR" : The scan has failed due to ICMP host unreachable.
        /// 
        /// In production code, only the above three types occur during the scan.
        /// 
        /// Other failure status.
        /// "SCANNER_NOT_STARTED":The scan is not applicable.
        /// </summary>
        public string Status
        {
            get
            {
                return m_strStatus;
            }
            set
            {
                m_strStatus = value;
            }
        }

        /// <summary>
        /// The IP address of the scanned device.
        /// </summary>
        public IPAddress Ipaddress
        {
            get
            {
                return m_ipaddr;
            }
            set
            {
                m_ipaddr = value;
            }
        }

        #endregion properties
    }
}
