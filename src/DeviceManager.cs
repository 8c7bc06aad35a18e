/*
 * Queues clients and gives each one the single device in turn. Enqueue adds a client, and a
 * polling loop takes each one out, waits until the shared occupied flag is clear, then sets the
 * flag on that client's behalf. A client that waits past the configured timeout gets an NG
 * acknowledgement, and its port label goes back to Ready. Calling SetDeviceOccupied(false) is what
 * lets the next waiting client go ahead.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace BkLiteServer
{
    class DeviceManager
    {
        private bool stopDequeue = false;
        private  bool bDeviceOccupied = false;
        private object DeviceRunLock = new object();
        private ConcurrentQueue<BkClientHandler> deviceWaitingQueue = new ConcurrentQueue<BkClientHandler>();
        private MainForm mainWindow = null;
        public DeviceManager(MainForm wnd)
        {
            mainWindow = wnd;
        }
        /// <summary>
        /// Sets the flag under DeviceRunLock. True marks the device as claimed, and false ends the
        /// current wait loop on its next poll.
        /// </summary>
        public void SetDeviceOccupied(bool bStatus)
        {
            Monitor.Enter(DeviceRunLock);

            bDeviceOccupied = bStatus;

            Monitor.Exit(DeviceRunLock); 
        }
        public bool GetDeviceOccupied()
        {
            return bDeviceOccupied;
        }
        public void Enqueue(BkClientHandler client)
        {
            deviceWaitingQueue.Enqueue(client);
        }
        private void WaitingDeviceProc()
        {
            try
            {
                while (true)
                {
                    if (stopDequeue)
                        break;
                    BkClientHandler client = null;
                    if (deviceWaitingQueue.TryDequeue(out client))
                    {

                        DateTime dtNow = DateTime.Now;
                        // WaitingTimeout is read as whole seconds, so 30 gives a 30000 ms limit
                        // counted from when the client was dequeued.
                        TimeSpan timeoutVal = new TimeSpan(0, 0, mainWindow.config.WaitingTimeout);
                        mainWindow.UpdateLabel(client.DevicePort, "Waiting..");
                        bool timedOut = false;
                        while (true)
                        {

                            if (GetDeviceOccupied() == false)
                                break;

                            DateTime dtWait = DateTime.Now;
                            // Ticks elapsed since the dequeue. Once they reach the limit, the
                            // client is answered with NG and dropped, not requeued.
                            long nCounter = dtWait.Ticks - dtNow.Ticks;
                            TimeSpan waitTimes = new TimeSpan(nCounter);

                            if (waitTimes.TotalMilliseconds >= timeoutVal.TotalMilliseconds)
                            {
                                string strErrorMessage = "waiting timeout !";
                                client.SaveLog(strErrorMessage);
                                client.SendAck(string.Format("NG,{0}\n", strErrorMessage));
                                mainWindow.UpdateLabel(client.DevicePort, "Ready");
                                timedOut = true;
                                break;
                            }
                            // Polls about once a millisecond until the device is free.
                            Thread.Sleep(1);
                        }
                        if (timedOut)
                            continue;
                        SetDeviceOccupied(true);
                        client.SaveLog("Ready");
                    }

                    // Yields the thread so an empty queue does not spin the loop at full speed.
                    Thread.Sleep(0);
                }

                // After stopping, the remaining clients are discarded without any acknowledgement.
                ClearConcurrentQueue(deviceWaitingQueue);
                deviceWaitingQueue = null;

            }
            catch (Exception ex)
            {
                BkLogger.Logger.Instance.WriteLog(0, "DequeueProc : " + ex.Message);
            }
        }
        private void ClearConcurrentQueue(ConcurrentQueue<BkClientHandler> conQueue)
        {
            while (conQueue.IsEmpty == false)
            {
                BkClientHandler client;
                conQueue.TryDequeue(out client);

            }
        }
    }
}
