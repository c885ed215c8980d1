/*
 * Event data carrying an integer return value and a user name string; the constructor sets both,
 * and the properties can replace them.
 */
using System;

namespace dradaria.agent.module.RemoteExecutionModule.NTRCloud
{
    public class RetValEventArgs : EventArgs
    {
        private int retValue;
        private string logginUser;

        public int RetValue
        {
            get
            {
                return retValue;
            }
            set
            {
                retValue = value;
            }
        }

        public string LogginUser
        {
            get
            {
                return logginUser;
            }
            set
            {
                logginUser = value;
            }
        }

        /// <summary>
        /// The arguments are stored as given without checks, so a null user name stays null.
        /// </summary>
        public RetValEventArgs(int _retValue, string _logginUser)
        {
            retValue = _retValue;
            logginUser = _logginUser;
        }
    }
}
