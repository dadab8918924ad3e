using System;
using RALLAVIK.SMSServiceClient.ServiceContracts;
using System.ServiceModel;
using System.Resources;
using RALLAVIK.SMSServiceClient.ConfigurationNs;
using RALLAVIK.SMSServiceClient.Messages;
using RALLAVIK.SMSServiceClient.Properties;
using System.ServiceProcess;
using System.Management;
using System.IO;

namespace RALLAVIK.SMSServiceClient.ClientSettings
{
    /// <summary>
    /// Holds one shared configuration and pipe address for the whole client; Initialize must run
    /// before SaveSettings or GetHasSmsToSendFromService, since both reuse PipeAddress.
    /// </summary>
    static class ClientSettingsHandler
    {
        public static SmsServiceConfiguration ConfigObject;
        private static string PipeAddress;

        // Load configuration from Windows Service
        public static void Initialize()
        {
            try
            {
                // Establish the XML pipe
                PipeAddress = ClientSettingsHandler.GetPipeAddressForRunningService();
                ChannelFactory<ISmsSettingsService> pipeFactory = new ChannelFactory<ISmsSettingsService>(
                        new NetNamedPipeBinding(),
                        new EndpointAddress(PipeAddress));

                // Get the configuration
                ConfigObject = SettingsConverter.XmlAsConfig(pipeFactory.CreateChannel().GetSettings());

                // Cleanup
                if (pipeFactory.State == CommunicationState.Opened)
                {
                    pipeFactory.Close();
                }
                pipeFactory = null;

                return;
            }
            catch (Exception ex)
            {
                // Couldn't open channel
				UserMessage.ShowWarning(Resources.frmMain_ErrorCouldNotConnect);
                // A null ConfigObject is the signal HasValidSettings reports, so callers must
                // check it before saving.
                ConfigObject = null;
                return;
            }
        }

        public static bool HasValidSettings()
        {
            return (ConfigObject != null);
        }

        // Save configuration to the Windows Service
        public static void SaveSettings()
        {
            // Throws inside the try if ConfigObject is null, and that failure is shown as the same
            // connection warning.
            try
            {
                // Establish the XML pipe
                ChannelFactory<ISmsSettingsService> pipeFactory = new ChannelFactory<ISmsSettingsService>(
                    new NetNamedPipeBinding(),
                    new EndpointAddress(PipeAddress));

                // Get the configuration in XML
                pipeFactory.CreateChannel().UpdateSettings(ConfigObject.ObjectAsXml());

                // Cleanup
                if (pipeFactory.State == CommunicationState.Opened)
                {
                    pipeFactory.Close();
                }
                pipeFactory = null;

                return;
            }
            catch (Exception)
            {
                // Couldn't open channel
				UserMessage.ShowWarning("The SMS client could not connect to the SMS service. \n\n This can happen when the SMS service is not running.");
            }
        }

        // The pipe address contains the process id of the SMS service,
        // so we're querying the service process id and checking if it's running under our directory
        private static string GetPipeAddressForRunningService()
        {
            // Retrieve the WMI path for the SMS service
            string smsPath = ClientSettingsHandler.GetSmsServiceWMIPath();
            // The pipe name embeds the service's process id, so the address must be rebuilt
            // whenever the service restarts.
            string serviceExePath = "";
            
            // Query which services are running
            uint pid = 0;
            // Scans every installed service and matches on executable path rather than service
            // name, so only a service installed from this client's own folder is used.
            using (ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_Service"))
                foreach (ManagementObject service in searcher.Get())
                {
                    try
                    {
                        // Entries whose PathName or ProcessId is missing throw here and are
                        // skipped by the empty catch.
                        serviceExePath = service["PathName"].ToString();
                        pid = (uint)service["ProcessId"];

                        // Remove the first and last " from the command since it might contain spaces:
                        // i.e. "C:\Program Files (x86)\RALLAVIK\OPUSSMSService.exe"
                        // becomes C:\Program Files (x86)\RALLAVIK\OPUSSMSService.exe
                        if (!String.IsNullOrWhiteSpace(serviceExePath))
                            if (serviceExePath.Substring(0, 1) == "\"")
                                serviceExePath = serviceExePath.Replace("\"", "");

                        // Check if we've found the service with our WMI path
                        if (String.Equals(serviceExePath, smsPath, StringComparison.OrdinalIgnoreCase))
                        {
                            // A stopped service reports ProcessId 0; this throw is swallowed by
                            // the catch below, so the scan continues and ends with pid 0.
                            if (pid == 0)
                                throw new InvalidOperationException("Service is not running");
                            break;
                        }
                        // Another service's process id is not kept.
                        pid = 0;
                    }
                    catch { }
                    
                }

            return String.Format("net.pipe://localhost/{0}/SmsSettingsPipe", pid);
        }

        // Returns the constructed path to our OPUSSMSService
        private static string GetSmsServiceWMIPath()
        {
            // Expects the service executable beside the client's assembly; the comparison with
            // PathName ignores letter case, as Windows paths do.
            return Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "OPUSSMSService.exe");
        }

        /// <summary>
        /// Any failure, including an unreachable service, is reported as false, so false can't tell
        /// "nothing to send" from "not connected".
        /// </summary>
        public static bool GetHasSmsToSendFromService()
        {
            try
            {
                // Establish the XML pipe
                ChannelFactory<ISmsSettingsService> pipeFactory = new ChannelFactory<ISmsSettingsService>(
                        new NetNamedPipeBinding(),
                        new EndpointAddress(PipeAddress));

                // Get the configuration
                bool hasSms = pipeFactory.CreateChannel().GetHasSmsToSend();

                // Cleanup
                if (pipeFactory.State == CommunicationState.Opened)
                {
                    pipeFactory.Close();
                }
                pipeFactory = null;

                return hasSms;
            }
            catch (Exception ex)
            {
                // Couldn't open channel
                return false;
            }
        }        
    }
}
