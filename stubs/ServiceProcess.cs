// Stand-in for System.ServiceProcess.dll, whose ServiceController Mono does not implement on
// Linux: only what Launcher calls. A service is Stopped until Start() makes it Running.
using System;
using System.Collections.Generic;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.ServiceProcess {
    public enum ServiceControllerStatus {
        Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused
    }

    public class TimeoutException : SystemException {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable {
        static readonly HashSet<string> Running = new HashSet<string>();
        readonly string name;

        public ServiceController(string name) {
            this.name = name;
        }

        public ServiceControllerStatus Status {
            get {
                lock (Running)
                    return Running.Contains(name) ? ServiceControllerStatus.Running
                        : ServiceControllerStatus.Stopped;
            }
        }

        public void Start() {
            lock (Running) Running.Add(name);
        }

        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout) {
            if (Status != desired)
                throw new TimeoutException("The service did not reach " + desired + ".");
        }

        public void Dispose() {
        }
    }
}
