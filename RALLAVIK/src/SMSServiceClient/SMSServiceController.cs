/*
 * Controls the Windows service whose executable lies beside the running assembly. The constructor
 * finds that service's name by matching each WMI Win32_Service path against the expected path,
 * then binds the controller of the same name from the given computer's services. Start, Pause and
 * Stop read the current status first and only act when the service is not already in, or moving
 * to, the target state. Clear disposes the controller and sets it to null, so no other member may
 * be called afterwards.
 */
using System;
using System.ServiceProcess;
using System.Management;
using System.Timers;
using System.IO;

namespace RALLAVIK.SMSServiceClient
{
    public class SMSServiceController
    {
        private ServiceController _serviceController;
        private string _computer;
        public SMSServiceController(string computer)
        {
            _computer = computer;
            _serviceController = new ServiceController();
            InitServiceController(computer);
        }

        internal string Computer
        {
            get
            {
                return _computer;
            }
        }

        internal ServiceControllerStatus Status
        {
            get
            {
                // ServiceController caches its status, so Refresh is needed to read the live
                // state; any failure, such as an unbound controller, is reported as Stopped.
                try
                {
                    _serviceController.Refresh();
                    return _serviceController.Status;
                }
                catch (Exception ex)
                {
                    return ServiceControllerStatus.Stopped;
                }
            }
        }

        internal string ServiceName
        {
            get
            {
                return _serviceController.ServiceName;
            }
        }

        internal void InitServiceController(string computer)
        {
            string imagePath = GetSmsServiceWMIPath();
            string serviceImagePath = "";
            string serviceName = "";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Service"))
            {
                // Services whose PathName is null throw on ToString and are skipped by the empty
                // catch.
                foreach (ManagementObject service in searcher.Get())
                {
                    try
                    {
                        serviceImagePath = service["PathName"].ToString();
                        // A quoted path such as "C:\app\OPUSSMSService.exe" has all its quote
                        // marks removed, so it can match the unquoted path built from the assembly
                        // location.
                        if (!String.IsNullOrWhiteSpace(serviceImagePath) && serviceImagePath.Substring(0, 1) == "\"")
                        {
                            serviceImagePath = serviceImagePath.Replace("\"", "");
                        }
                        // Windows paths ignore letter case, and so does this comparison of the
                        // full path.
                        if (String.Equals(serviceImagePath, imagePath, StringComparison.OrdinalIgnoreCase))
                        {
                            serviceName = service["Name"].ToString();
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }

            // If no WMI entry matched, serviceName stays empty, nothing matches here, and the
            // controller created by the constructor is kept.
            ServiceController[] scServices;
            scServices = ServiceController.GetServices(computer);
            for (int i = 0; i <= scServices.GetUpperBound(0); i++)
            {
                // Both names are upper-cased, so the comparison ignores letter case.
                if (scServices[i].ServiceName.ToUpper() == serviceName.ToUpper())
                {
                    _serviceController = scServices[i];
                    break;
                }
            }
        }
        private string GetSmsServiceWMIPath()
        {
            return Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "OPUSSMSService.exe");
        }
        /// <summary>
        /// A paused service is resumed with Continue; a stopped one is started, and one already
        /// starting or running is left alone.
        /// </summary>
        internal void Start()
        {
            if (_serviceController.Status == ServiceControllerStatus.Paused)
            {
                _serviceController.Continue();
            }
            else
            {
                if (_serviceController.Status != ServiceControllerStatus.StartPending && _serviceController.Status != ServiceControllerStatus.Running)
                {
                    _serviceController.Start();
                }
            }
        }
        internal void Pause()
        {
            // Pause is only sent when the service reports that it accepts pause and continue.
            if (_serviceController.CanPauseAndContinue && _serviceController.Status != ServiceControllerStatus.PausePending && _serviceController.Status != ServiceControllerStatus.Paused)
            {
                _serviceController.Pause();
            }
        }
        internal void Stop()
        {
            if (_serviceController.Status != ServiceControllerStatus.StopPending && _serviceController.Status != ServiceControllerStatus.Stopped)
            {
                _serviceController.Stop();
            }
        }
        /// <summary>
        /// Custom commands sent with ExecuteCommand must fall in the range 128 to 255.
        /// </summary>
        internal void ExecuteCommandProcessSMS()
        {
            _serviceController.ExecuteCommand(130);
        }
        internal void ExecuteCommandIntervalChanged()
        {
            // Makes the service take the new PollingInterval at once.
            _serviceController.ExecuteCommand(128);
        }
        internal void Clear()
        {
            _serviceController.Dispose();
            _serviceController = null;
        }
    }
}
