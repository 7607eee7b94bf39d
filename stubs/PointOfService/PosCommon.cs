// Stand-in for the POS for .NET SDK: the base of every service object, with the host's part of
// opening, claiming, enabling, statistics and event delivery.
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.PointOfService.ControlBase;

namespace Microsoft.PointOfService
{
    public delegate string GetStatistic(string name);

    public abstract class PosCommon : IDisposable
    {
        /// <summary>Set by PosExplorer; read by reflection, so it must not be private.</summary>
        internal DeviceInfo deviceInfo;

        private bool claimed;
        private bool deviceEnabled;
        private bool dataEventEnabled;
        private readonly Dictionary<string, string> statistics = new Dictionary<string, string>();
        private readonly Dictionary<string, GetStatistic> statisticHandlers = new Dictionary<string, GetStatistic>();
        private readonly List<EventArgs> events = new List<EventArgs>();
        private Thread eventThread;

        protected PosCommon()
        {
            CommonProperties = new CommonProperties();
        }

        public event EventHandler<DataEventArgs> DataEvent;
        public event EventHandler<DeviceErrorEventArgs> ErrorEvent;
        public event EventHandler<StatusUpdateEventArgs> StatusUpdateEvent;

        protected CommonProperties CommonProperties { get; set; }

        public ControlState State { get { return CommonProperties.State; } }

        public string DeviceName { get { return deviceInfo.ServiceObjectName; } }

        public string DevicePath { get { return deviceInfo.HardwarePath; } }

        public string DeviceInstanceId { get { return deviceInfo.DeviceInstanceId; } }

        public abstract string CheckHealthText { get; }

        public abstract string CheckHealth(HealthCheckLevel level);

        public abstract DirectIOData DirectIO(int command, int data, object obj);

        public virtual void Open()
        {
            if (State != ControlState.Closed)
                throw new PosControlException("The device is already open.", ErrorCode.Illegal);
            CommonProperties.State = ControlState.Idle;
            eventThread = new Thread(DeliverEvents) { IsBackground = true, Name = DeviceName + " events" };
            eventThread.Start();
        }

        public void Claim(int timeout)
        {
            VerifyState(false, false);
            // The timeout is ignored and the claim always succeeds, unlike POS for .NET, where
            // Claim waits up to timeout milliseconds for exclusive access and throws if it cannot
            // get it.
            claimed = true;
        }

        public void Release()
        {
            VerifyState(true, false);
            DeviceEnabled = false;
            claimed = false;
        }

        public void Close()
        {
            VerifyState(false, false);
            if (claimed)
                Release();
            lock (events)
            {
                events.Clear();
                eventThread = null;
                CommonProperties.State = ControlState.Closed;
                Monitor.PulseAll(events);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && State != ControlState.Closed)
                Close();
        }

        public virtual bool DeviceEnabled
        {
            get { return deviceEnabled; }
            set
            {
                VerifyState(true, false);
                deviceEnabled = value;
            }
        }

        public bool DataEventEnabled
        {
            get { return dataEventEnabled; }
            set
            {
                VerifyState(false, false);
                lock (events)
                {
                    dataEventEnabled = value;
                    Monitor.PulseAll(events);
                }
            }
        }

        /// <summary>Throws unless the device is open, and claimed and enabled where asked.</summary>
        protected void VerifyState(bool mustBeClaimed, bool mustBeEnabled)
        {
            if (State == ControlState.Closed)
                throw new PosControlException("The device is closed.", ErrorCode.Closed);
            if (mustBeClaimed && !claimed)
                throw new PosControlException("The device is not claimed.", ErrorCode.NotClaimed);
            if (mustBeEnabled && !deviceEnabled)
                throw new PosControlException("The device is not enabled.", ErrorCode.Disabled);
        }

        #region Statistics

        protected void CreateStatistic(string name, bool resettable)
        {
            // resettable is ignored, and this stub offers no way to reset a statistic.
            lock (statistics)
            {
                if (!statistics.ContainsKey(name))
                    statistics[name] = "0";
            }
        }

        protected void SetStatisticValue(string name, string value)
        {
            lock (statistics)
                statistics[name] = value;
        }

        /// <summary>The getter answers when the statistic is read; nothing here writes statistics.</summary>
        protected void SetStatisticHandlers(string name, GetStatistic getter, Delegate setter)
        {
            lock (statistics)
                statisticHandlers[name] = getter;
        }

        protected void IncrementStatistic(string name)
        {
            lock (statistics)
            {
                string value;
                statistics.TryGetValue(name, out value);
                statistics[name] = ((value == null ? 0 : int.Parse(value)) + 1).ToString();
            }
        }

        public string RetrieveStatistic(string name)
        {
            VerifyState(false, false);
            GetStatistic getter;
            string value;
            lock (statistics)
            {
                if (!statisticHandlers.TryGetValue(name, out getter))
                    return statistics.TryGetValue(name, out value) ? value : "";
            }
            return getter(name);
        }

        #endregion

        #region Events

        protected void QueueEvent(EventArgs posEvent)
        {
            lock (events)
            {
                events.Add(posEvent);
                Monitor.PulseAll(events);
            }
        }

        protected virtual void PreFireEvent(DataEventArgs posEvent)
        {
        }

        protected virtual void PreFireEvent(DeviceErrorEventArgs posEvent)
        {
        }

        /// <summary>
        /// Input events (data, and errors on input) wait for DataEventEnabled; others go out at once.
        /// Delivering a data event turns DataEventEnabled off.
        /// </summary>
        private void DeliverEvents()
        {
            while (true)
            {
                EventArgs next;
                lock (events)
                {
                    while ((next = events.Find(e => dataEventEnabled || !IsInputEvent(e))) == null
                           && eventThread == Thread.CurrentThread)
                        Monitor.Wait(events);
                    if (eventThread != Thread.CurrentThread)
                        return;
                    events.Remove(next);
                    if (next is DataEventArgs)
                        dataEventEnabled = false;
                }

                try
                {
                    if (next is DataEventArgs data)
                    {
                        PreFireEvent(data);
                        DataEvent?.Invoke(this, data);
                    }
                    else if (next is DeviceErrorEventArgs error)
                    {
                        PreFireEvent(error);
                        ErrorEvent?.Invoke(this, error);
                    }
                    else if (next is StatusUpdateEventArgs status)
                    {
                        StatusUpdateEvent?.Invoke(this, status);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(DeviceName, "An event handler threw.", ex);
                }
            }
        }

        private static bool IsInputEvent(EventArgs e)
        {
            DeviceErrorEventArgs error = e as DeviceErrorEventArgs;
            return e is DataEventArgs || (error != null && error.ErrorLocus != ErrorLocus.Output);
        }

        #endregion
    }
}
