// Stand-in for the Windows service control manager (System.ServiceProcess.ServiceController).
// Mono's ServiceController throws NotImplementedException on Linux, so ProtocolNTP's stop and restart
// of the Windows Time service runs against this: no real service is touched. A service's state is kept
// per name for the whole process; each starts Running and stoppable, Stop/Start change it at once,
// and WaitForStatus polls it.
using System.Collections.Generic;

namespace System.ServiceProcess
{
    /// <summary>Service states used by the callers</summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4,
    }

    /// <summary>Thrown when WaitForStatus times out</summary>
    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    /// <summary>Stand-in service controller</summary>
    public class ServiceController
    {
        /// <summary>State of every service, by name, for the whole process</summary>
        private static readonly Dictionary<string, ServiceControllerStatus> s_status = new Dictionary<string, ServiceControllerStatus>();

        /// <summary>Service name</summary>
        public string ServiceName { get; set; }

        /// <summary>Current state of the service</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                lock (s_status)
                {
                    ServiceControllerStatus status;
                    // Unknown names read as Running; the real class throws
                    // InvalidOperationException for a missing service.
                    return s_status.TryGetValue(ServiceName, out status) ? status : ServiceControllerStatus.Running;
                }
            }
        }

        /// <summary>Whether the service can be stopped</summary>
        public bool CanStop
        {
            get { return ServiceControllerStatus.Running == Status; }
        }

        /// <summary>Stops the service</summary>
        public void Stop()
        {
            // Takes effect at once, without StopPending; the real Stop only sends a request.
            SetStatus(ServiceControllerStatus.Stopped);
        }

        /// <summary>Waits until the service reaches the state, or throws TimeoutException after the timeout</summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime timeLimit = DateTime.Now + timeout;
            while (desiredStatus != Status)
            {
                if (DateTime.Now >= timeLimit)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Threading.Thread.Sleep(100);
            }
        }

        /// <summary>Starts the service</summary>
        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            lock (s_status)
            {
                s_status[ServiceName] = status;
            }
        }
    }
}
