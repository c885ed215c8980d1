/*
 * Keeps one process-wide registry of VMware connection settings keyed by address and ports, flags
 * which of them have problems, and records when each key was last tested. Settings arrive as
 * ConnectionParams built from a Hashtable and are stored through AddOrUpdateConnectionParams or
 * AddOrUpdateToProblemList. Callers then ask IsInProblemList by ConnectionKey.
 * StartConnectivityCheck tries a TCP connect on its own thread and, on success, clears the problem
 * flag while holding PadLock. Test times are guarded by a private lock, while the connection-list
 * methods take no lock themselves. If the override file exists, NoOp wipes all of this state.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using dradaria.agent.framework;
using System.Net.Sockets;
using dradaria.agent.framework.util;

namespace dradaria.agent.controller
{
    public class VMwareMonitor
    {
        /// <summary>
        /// Snapshot of one connection's settings read from a hashtable. Any key that is absent
        /// leaves its field null.
        /// </summary>
        public class ConnectionParams
        {
            private string _TargetURI;
            private string _CIMPort;
            private string _WEBPort;
            private string _Username;
            private string _Password;
            private bool _Problem;
            private DateTime _TimeStamp;

            public ConnectionParams(
                Hashtable table
            )
            {
                // Each value is cast to string, so a value of another type throws
                // InvalidCastException here.
                if (table.ContainsKey(Keys.VMware_URI))
                {
                    _TargetURI = (string)table[Keys.VMware_URI];
                }
                if (table.ContainsKey(Keys.VMware_CIM_PORT))
                {
                    _CIMPort = (string)table[Keys.VMware_CIM_PORT];
                }
                if (table.ContainsKey(Keys.VMware_WEBPORT))
                {
                    _WEBPort = (string)table[Keys.VMware_WEBPORT];
                }
                if (table.ContainsKey(Keys.VMware_USERNAME))
                {
                    _Username = (string)table[Keys.VMware_USERNAME];
                }
                if (table.ContainsKey(Keys.VMware_PASSWORD))
                {
                    _Password = (string)table[Keys.VMware_PASSWORD];
                }
                _Problem = false;
                // The creation time is recorded in UTC, and every instance starts without the
                // problem flag.
                _TimeStamp = DateTime.UtcNow;
            } // ConnectionParams

            public override string ToString()
            {
                return "TargetURI = " + _TargetURI +
                    ", WEBPort = " + _WEBPort +
                    ", CIMPort = " + _CIMPort;
            }

            public string ConnectionKey
            {
                // Joins the three values with no separator, so "host", "443" and "5989" give
                // "host4435989". Null parts add nothing to the key.
                get { return _TargetURI + _WEBPort + _CIMPort; }
            }
            public string TargetURI
            {
                get { return _TargetURI; }
            }
            public string CIMPort
            {
                get { return _CIMPort; }
            }
            public string WEBPort
            {
                get { return _WEBPort; }
            }
            public string Username
            {
                get { return _Username; }
            }
            public string Password
            {
                get { return _Password; }
            }
            public bool Problem
            {
                get { return _Problem; }
                set { _Problem = value; }
            }
            public DateTime TimeStamp
            {
                get { return _TimeStamp; }
            }

        } // ConnectionParams


        /// <summary>
        /// The path is built once, when the singleton is created, from the agent's config folder.
        /// </summary>
        private string _OverrideFileName = Path.Combine(Utility.GetConfigFolder(), "vmwareconnectivitycheck.override");

        /// <summary>
        /// Holds both healthy and problem entries keyed by ConnectionKey. The Problem flag on each
        /// entry tells them apart.
        /// </summary>
        private SortedList<string, ConnectionParams> _ConnectionList;
        /// <summary>
        /// Last test time per key, read and written under _TestLock.
        /// </summary>
        private SortedList<string, DateTime> _ConnectionTestTimeList;

        /// <summary>
        /// The private constructor makes this the only instance.
        /// </summary>
        private static readonly VMwareMonitor _Instance = new VMwareMonitor();
        /// <summary>
        /// Shared lock that the background check holds while it changes the connection list.
        /// </summary>
        private static readonly object _PadLock = new object();
        private static readonly object _TestLock = new object();
        /// <summary>
        /// Gap in minutes between tests, as GetLastConnectionTestTime uses it.
        /// </summary>
        private int CONNECT_TEST_GAP = 4;

        internal static VMwareMonitor Instance
        {
            get { return _Instance; }
        }
        internal static object PadLock
        {
            get { return _PadLock; }
        }

        internal int ConnectivityTestTimeGap
        {
            get { return CONNECT_TEST_GAP; }
        }

        private VMwareMonitor()
        {
            _ConnectionList = new SortedList<string, ConnectionParams>();
            _ConnectionTestTimeList = new SortedList<string, DateTime>();
        } // VMwareMonitor


        /// <summary>
        /// Does nothing for an unknown key. For a known key it also clears every stored test time,
        /// not only this key's, so every key falls back to GetLastConnectionTestTime's default.
        /// </summary>
        internal void RemoveFromProblemList(ConnectionParams conParams)
        {
            if (_ConnectionList.ContainsKey(conParams.ConnectionKey))
            {
                _ConnectionList[conParams.ConnectionKey].Problem = false;
                _ConnectionTestTimeList.Clear();
            }
        } // RemoveFromProblemList


        /// <summary>
        /// A new entry is stored with the flag set. For a known key only the stored entry's flag
        /// changes, and the newer settings in conParams are not kept.
        /// </summary>
        internal void AddOrUpdateToProblemList(ConnectionParams conParams)
        {
            if (!_ConnectionList.ContainsKey(conParams.ConnectionKey))
            {
                conParams.Problem = true;
                _ConnectionList.Add(conParams.ConnectionKey, conParams);
            }
            else
            {
                _ConnectionList[conParams.ConnectionKey].Problem = true;
            }
        } // AddOrUpdateToProblemList

        internal bool IsInProblemList(string key)
        {
            bool ret = _ConnectionList.ContainsKey(key);

            // Unknown keys count as not in the problem list.
            return ret && _ConnectionList[key].Problem;
        } // IsInProblemList


        /// <summary>
        /// When the key already exists, the incoming object takes the stored Problem flag and then
        /// replaces the stored entry. Refreshing settings therefore neither raises nor clears a
        /// problem.
        /// </summary>
        internal void AddOrUpdateConnectionParams(ConnectionParams conParams)
        {
            if (!_ConnectionList.ContainsKey(conParams.ConnectionKey))
            {
                _ConnectionList.Add(conParams.ConnectionKey, conParams);
            }
            else
            {
                conParams.Problem = _ConnectionList[conParams.ConnectionKey].Problem;
                _ConnectionList[conParams.ConnectionKey] = conParams;
            }
        } // AddOrUpdateConnectionParams


        private void ClearConnectionData()
        {
            _ConnectionList.Clear();
            _ConnectionTestTimeList.Clear();
        } // ClearConnectionData


        /// <summary>
        /// Insert or overwrite, done under the test lock.
        /// </summary>
        internal void AddorUpdateConnectionTestTime(string key, DateTime t)
        {
            lock (_TestLock)
            {
                if (!_ConnectionTestTimeList.ContainsKey(key))
                {
                    _ConnectionTestTimeList.Add(key, t);
                }
                else
                {
                    _ConnectionTestTimeList[key] = t;
                }
            }
        } // AddorUpdateConnectionTestTime

        internal DateTime GetLastConnectionTestTime(string key)
        {
            lock (_TestLock)
            {
                if (_ConnectionTestTimeList.ContainsKey(key))
                {
                    return _ConnectionTestTimeList[key];
                }
            }

            // With no record, this returns a local time one minute older than the gap; with a gap
            // of 4 that is 5 minutes ago. An untested key therefore always looks older than the
            // gap.
            return DateTime.Now.AddMinutes(-(ConnectivityTestTimeGap + 1));
        } // GetLastConnectionTestTime

        /// <summary>
        /// Returns true when the override file exists and then empties all connection and test-time
        /// data. The clearing happens again on each call while the file remains.
        /// </summary>
        internal bool NoOp()
        {
            bool ret = File.Exists(this._OverrideFileName);

            if (ret)
            {
                this.ClearConnectionData();
            }

            return ret;
        } // NoOp


        /**
         * Check if TCP connection works, for given URI and web port.
         * If it does, remove it from problem list.
         */
        internal void StartConnectivityCheck(AgentLog logger, ConnectionParams connectionParams, VMwareMonitor vm)
        {
            // Fire-and-forget: the caller is not blocked and gets no result. Only the problem flag
            // shows the outcome.
            Thread connectivityCheckThread = new Thread(delegate()
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("VMware TCP Connectivity check calling connect.");
                }
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        try
                        {
                            // int.Parse throws on a null or non-numeric WEBPort. The catch below
                            // logs that like any failed connect.
                            client.Connect(connectionParams.TargetURI, int.Parse(connectionParams.WEBPort));

                            // Reached only after a successful connect. The list update takes
                            // PadLock because the update runs on this thread.
                            lock (VMwareMonitor.PadLock)
                            {
                                if (logger.IsWarnEnabled)
                                {
                                    logger.Info("VMware TCP Connectivity check: Connection ID " + connectionParams.ToString() + " is good. Removing from problem list.");
                                }
                                vm.RemoveFromProblemList(connectionParams);
                            }

                        }
                        catch (Exception e)
                        {
                            if (logger.IsWarnEnabled)
                            {
                                logger.WarnFormat("VMware TCP Connectivity check failed:{0}", e.Message);
                            }
                        }

                        client.Close();
                    }
                }
                catch (Exception e)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.WarnFormat("VMware TCP Connectivity check failed:{0}", e.Message);
                    }
                }
                finally
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("VMware TCP Connectivity check finished.");
                    }
                }
            });
            connectivityCheckThread.Start();

        } // StartConnectivityCheck

    } // VMwareMonitor

}
