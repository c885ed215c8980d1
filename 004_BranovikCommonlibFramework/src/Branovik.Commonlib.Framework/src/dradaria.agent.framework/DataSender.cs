using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Queues task results and sends them to the central server from a background thread: scan results
    /// (T_DataWithState) in batches, other results (remote execution results) one response at a time.
    /// Results that cannot be delivered stay queued (the oldest are dropped beyond MaxQueueLength) and are
    /// retried later. Tasks the server reports as unknown are remembered as invalid until the task handlers
    /// have removed them (isInvalidTask / removeInvalidTask).
    /// </summary>
    public class DataSender
    {
        private static readonly AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(DataSender)));

        private static readonly DataSender instance = new DataSender();

        public static DataSender getInstance()
        {
            return instance;
        }

        private const int MaxScanBatch = 100;
        private const int MaxQueueLength = 10000;
        private const int RetryDelayMs = 30000;

        private readonly Queue<DTOResponse> scanTaskQueue = new Queue<DTOResponse>();
        private readonly Queue<DTOResponse> nonScanTaskQueue = new Queue<DTOResponse>();
        private readonly Hashtable invalidTasks = Hashtable.Synchronized(new Hashtable());
        private readonly AutoResetEvent dataQueued = new AutoResetEvent(false);
        private readonly Thread senderThread;

        private DataSender()
        {
            senderThread = new Thread(Run);
            senderThread.Name = "DataSender";
            senderThread.IsBackground = true;
            senderThread.Start();
        }

        /// <summary>A snapshot of the scan results waiting to be sent.</summary>
        public Queue<DTOResponse> getScanTaskQueue()
        {
            lock (scanTaskQueue)
            {
                return new Queue<DTOResponse>(scanTaskQueue);
            }
        }

        /// <summary>A snapshot of the other results waiting to be sent.</summary>
        public Queue<DTOResponse> getNonScanTaskQueue()
        {
            lock (nonScanTaskQueue)
            {
                return new Queue<DTOResponse>(nonScanTaskQueue);
            }
        }

        public void EnqueueForSubmit(DTOResponse response, int taskID)
        {
            EnqueueForSubmit(response, taskID.ToString());
        }

        public void EnqueueForSubmit(DTOResponse response, string taskID)
        {
            Queue<DTOResponse> queue = response.getTaskType() == DTOResponse.TYPE_SCAN_TASK ? scanTaskQueue : nonScanTaskQueue;
            lock (queue)
            {
                if (queue.Count >= MaxQueueLength)
                {
                    queue.Dequeue();
                    if (logger.IsWarnEnabled)
                    {
                        logger.WarnFormat("Result queue full ({0}): dropped the oldest result.", MaxQueueLength);
                    }
                }
                queue.Enqueue(response);
            }
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("Queued the result of task {0}.", taskID);
            }
            dataQueued.Set();
        }

        public bool isInvalidTask(int taskID)
        {
            return invalidTasks.ContainsKey(taskID);
        }

        public void removeInvalidTask(int taskID)
        {
            invalidTasks.Remove(taskID);
        }

        private void AddInvalidTasks(int[] taskIDs)
        {
            foreach (int taskID in taskIDs)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.WarnFormat("The server does not know task {0}: marked invalid.", taskID);
                }
                invalidTasks[taskID] = true;
            }
        }

        private void Run()
        {
            while (true)
            {
                dataQueued.WaitOne(RetryDelayMs);
                try
                {
                    while (SendScanBatch() && SendNonScanResult())
                    {
                    }
                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("Sending results failed, will retry.", e);
                    }
                    Thread.Sleep(RetryDelayMs);
                }
            }
        }

        /// <summary>Sends up to MaxScanBatch scan results; they are dequeued only once delivered.</summary>
        /// <returns>true when results remain to be sent</returns>
        private bool SendScanBatch()
        {
            List<DTOResponse> batch = new List<DTOResponse>();
            lock (scanTaskQueue)
            {
                foreach (DTOResponse response in scanTaskQueue)
                {
                    if (batch.Count == MaxScanBatch)
                    {
                        break;
                    }
                    batch.Add(response);
                }
            }
            if (batch.Count > 0)
            {
                List<T_DataWithState> data = new List<T_DataWithState>();
                foreach (DTOResponse response in batch)
                {
                    T_DataWithState[] items = response.GetDataWithState();
                    if (items != null)
                    {
                        data.AddRange(items);
                    }
                }
                if (data.Count > 0)
                {
                    AddInvalidTasks(ServerProxy.Instance.SubmitScanData(data.ToArray()));
                }
                Remove(scanTaskQueue, batch);
            }
            lock (scanTaskQueue)
            {
                return scanTaskQueue.Count > 0 || nonScanTaskQueue.Count > 0;
            }
        }

        /// <summary>Sends the oldest non-scan result; it is dequeued only once delivered.</summary>
        /// <returns>true when results remain to be sent</returns>
        private bool SendNonScanResult()
        {
            DTOResponse response = null;
            lock (nonScanTaskQueue)
            {
                if (nonScanTaskQueue.Count > 0)
                {
                    response = nonScanTaskQueue.Peek();
                }
            }
            if (response != null)
            {
                T_RemoteExecutionTaskResult[] results = response.GetRemoteExecutionTaskResults();
                if (response.getTaskType() == DTOResponse.TYPE_ASSET_DISCO_TASK)
                {
                    ServerProxy.Instance.SubmitAssetData(response.getId(), response.IsAssetJobComplete(), response.GetAssetErrorMessage(),
                        response.GetAssetScheduleType(), response.GetAssetData() ?? new T_AssetData[0]);
                }
                else if (results != null && results.Length > 0)
                {
                    AddInvalidTasks(ServerProxy.Instance.SubmitRemoteExecutionTaskResults(results));
                }
                else if (logger.IsWarnEnabled)
                {
                    logger.WarnFormat("Result of task {0} (type {1}) holds nothing to send: dropped.", response.getId(), response.getTaskType());
                }
                Remove(nonScanTaskQueue, new List<DTOResponse> { response });
            }
            lock (nonScanTaskQueue)
            {
                return scanTaskQueue.Count > 0 || nonScanTaskQueue.Count > 0;
            }
        }

        /// <summary>Removes delivered results from the front of a queue (the oldest may have been dropped meanwhile).</summary>
        private static void Remove(Queue<DTOResponse> queue, List<DTOResponse> sent)
        {
            lock (queue)
            {
                foreach (DTOResponse response in sent)
                {
                    if (queue.Count > 0 && ReferenceEquals(queue.Peek(), response))
                    {
                        queue.Dequeue();
                    }
                }
            }
        }
    }
}
