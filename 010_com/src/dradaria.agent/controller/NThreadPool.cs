/*
 * Hands out NWorkerThread objects for a named pool. It reuses idle workers from a synchronized
 * queue before creating new ones, and caps creation at ApplianceConfig's MaxThreads. Handed-out
 * workers are tracked in a synchronized busy map until workCompleteNotification moves them back to
 * the idle queue. For the pools named ScanTaskThreadPool and RemoteTaskThreadPool, every move also
 * updates the matching PerfMon busy and idle counters. Close stops all workers only when the agent
 * status is Stop.
 */
using System;
using System.Collections;
using System.Diagnostics;
using log4net;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.rpc;

namespace dradaria.agent.controller
{
	public class NThreadPool : INThreadPool
	{
		#region current class logger
		private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(NThreadPool)));
		#endregion

		/// <summary>
		/// Set from VMwareMonitor.Instance at construction and exposed through the VMwareMonitor
		/// property.
		/// </summary>
		VMwareMonitor vmWareMon;		

		int poolSize;
		string poolName;
		/// <summary>
		/// Counts workers ever created and is never decremented. It doubles as the source of new
		/// worker ids.
		/// </summary>
		int threadCounter;
		Queue idleThreadQueue;
		Hashtable busyThreadMap;

		public VMwareMonitor VMwareMonitor {
			  get { return vmWareMon;}
		}

		#region constructor
		/// <summary>
		/// numberOfThreads only sizes the collections at first, because getWorkerThread replaces
		/// poolSize with MaxThreads on every call.
		/// </summary>
		public NThreadPool ( int numberOfThreads, string name )
		{
			idleThreadQueue = Queue.Synchronized( new Queue(numberOfThreads) );
			busyThreadMap = Hashtable.Synchronized( new Hashtable(numberOfThreads) );
			poolSize = numberOfThreads;
			poolName = name;
			vmWareMon = VMwareMonitor.Instance;

		}
		#endregion

		/// <summary>
		/// Returns null when the agent status is Stop, or when no idle worker exists and the
		/// creation cap is reached. Otherwise the returned worker is already in the busy map.
		/// </summary>
		public NWorkerThread getWorkerThread(string taskID) {

			if (Logger.IsDebugEnabled) { Logger.DebugFormat("getWorkerThread: taskID:{0} begin", taskID); }

			NWorkerThread thread = null;
			
			if ( StatusMachine.Instance.Status == AgentStatus.Stop ) 
			{
				if(Logger.IsInfoEnabled) { Logger.Info("Agent/Probe status is set to STOP, can not get a worker thread.");}

				return thread;
			}
			
			// The cap is re-read each call, so a lowered MaxThreads stops new creation but still
			// allows idle workers to be reused.
			poolSize =ApplianceConfig.Instance.MaxThreads;

			if (idleThreadQueue.Count > 0) 
			{
				thread = (NWorkerThread)idleThreadQueue.Dequeue();
				busyThreadMap.Add( thread.getId(), thread );
				if(Logger.IsDebugEnabled) { Logger.Debug("getWorkerThread: Retrieving idle worker thread: " + thread.getId()); }
				
				if (poolName == "ScanTaskThreadPool") 
				{
					PerfMon.Instance.IncScanTaskBusyThreads(true);
					PerfMon.Instance.IncScanTaskIdleThreads(false);
				}
				else if (poolName == "RemoteTaskThreadPool") 
				{
					PerfMon.Instance.IncRemoteTaskBusyThreads(true);
					PerfMon.Instance.IncRemoteTaskIdleThreads(false);
				}
			} 
			else if (threadCounter < poolSize) 
			{
				// Ids run 1, 2, 3 and so on: with threadCounter at 2, the new worker gets id "3".
				threadCounter++;
				string n = threadCounter.ToString();
				thread = new NWorkerThread( n, this );
				busyThreadMap.Add( thread.getId(), thread );
				
				if(Logger.IsDebugEnabled) {Logger.Debug("Successfuly created worker thread: " + thread.getId());}

				if (poolName == "ScanTaskThreadPool") 
				{
					PerfMon.Instance.IncScanTaskBusyThreads(true);
				}
				else if (poolName == "RemoteTaskThreadPool") 
				{
					PerfMon.Instance.IncRemoteTaskBusyThreads(true);
				}

			} else {
				// Callers get null here and must handle it.
				if(Logger.IsWarnEnabled) {Logger.Warn("** THREAD POOL MAXED: no idle worker threads available. **");}
			}

			if (Logger.IsDebugEnabled) { Logger.DebugFormat("getWorkerThread: taskID:{0} End", taskID); }
			return thread;
		}

		/// <summary>
		/// Worker thread notify the pool once the job is done.  
		/// </summary>
		/// <param name="worker"></param>
		public void workCompleteNotification(NWorkerThread worker) {

			if(Logger.IsDebugEnabled) { Logger.Debug("NThreadPool.workCompleteNotification() : Begin"); }


			// Moves the worker from busy to idle so the next getWorkerThread can reuse it.
			busyThreadMap.Remove( worker.getId() );			
			idleThreadQueue.Enqueue( worker );

			if (poolName == "ScanTaskThreadPool") 
			{
				PerfMon.Instance.IncScanTaskBusyThreads(false);
				PerfMon.Instance.IncScanTaskIdleThreads(true);
			}
			else if (poolName == "RemoteTaskThreadPool") 
			{
				PerfMon.Instance.IncRemoteTaskBusyThreads(false);
				PerfMon.Instance.IncRemoteTaskIdleThreads(true);
			}

			if(Logger.IsDebugEnabled) { Logger.Debug("NThreadPool.workCompleteNotification() : End"); }
		}

		/// <summary>
		/// Uses to terminate all the busy threads.  Hash Map clean-up
		/// is handled by each thread. 
		/// </summary>
		public void Close() 
		{
	 
			
				// Does nothing unless the agent status is already Stop.
				if(StatusMachine.Instance.Status == AgentStatus.Stop) 
				{
					try 
					{
						
						if(Logger.IsDebugEnabled) {Logger.Debug("NThreadPool.Close() : Begin");}
						// stop busy threads
                    
						ArrayList busyThreads;
						// Copies the busy workers under the map's SyncRoot, so stopping them does
						// not enumerate the live map.
						lock(busyThreadMap.SyncRoot) 
						{
							busyThreads = new ArrayList(busyThreadMap.Values);
						}
						foreach(NWorkerThread terminateThread in busyThreads) 
						{
							try 
							{
								if (terminateThread != null)
									terminateThread.Stop();
							}
								catch(Exception e) 
							{
								if(Logger.IsErrorEnabled) {Logger.Error("Failed to terminate thread.", e);}
							}
						}
						// Clears the busy map after stopping. Idle workers are then drained from
						// the queue and stopped one by one, and a failure on one worker is logged
						// without stopping the rest.
						busyThreadMap.Clear();					
						
						// dequeue and stop idle threads
						while (idleThreadQueue.Count > 0) 
						{
							try 
							{
								NWorkerThread terminateThread = ((NWorkerThread)idleThreadQueue.Dequeue());
								if (terminateThread != null)
									terminateThread.Stop();                            
							}
								catch(Exception e) 
							{
								if(Logger.IsErrorEnabled) {Logger.Error("Failed to terminate thread.",e);}
							}
						}

						if(Logger.IsDebugEnabled) { Logger.Debug("NThreadPool.Close() : End"); }
					} 
					catch (Exception e) 
					{
						if(Logger.IsErrorEnabled) {Logger.Error(e, e);}
					}
				}		
			 
		}

		/// <summary>
		/// Returns the live synchronized map, not a copy, so callers see later changes.
		/// </summary>
		public Hashtable GetBusyThreadTable()
		{
			return busyThreadMap;
		}

		/// <summary>
		/// Reports workers created so far, including idle ones and those stopped by Close.
		/// </summary>
		public int GetTotalThreadCount()
		{
			return threadCounter;
		}


	}
}
