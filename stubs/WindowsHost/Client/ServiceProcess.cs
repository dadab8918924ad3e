// Stand-in for System.ServiceProcess on this machine (stubs/WindowsHost): the service controller the
// client uses, talking to the SCM stand-in; only the members the client calls.
using System;
using System.Linq;
using StandIn.WindowsHost;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public enum ServiceStartMode
    {
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }

    public class ServiceController : IDisposable
    {
        public ServiceController()
        {
            ServiceName = "";
        }

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public bool CanPauseAndContinue { get; private set; }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), ScmConnection.Request("STATUS", ServiceName)[0]); }
        }

        /// <summary>
        /// machineName is ignored here; the real GetServices lists the services of that machine.
        /// </summary>
        public static ServiceController[] GetServices(string machineName)
        {
            return ScmConnection.Request("LIST").Select(row => row.Split('\t'))
                .Select(f => new ServiceController(f[0]) { CanPauseAndContinue = f[5] == "True" }).ToArray();
        }

        public void Refresh()
        {
        }

        public void Start() { ScmConnection.Request("START", ServiceName); }
        public void Stop() { ScmConnection.Request("STOP", ServiceName); }
        public void Pause() { ScmConnection.Request("PAUSE", ServiceName); }
        public void Continue() { ScmConnection.Request("CONTINUE", ServiceName); }
        public void ExecuteCommand(int command) { ScmConnection.Request("COMMAND", ServiceName, command); }

        public void Dispose()
        {
        }
    }
}
