/*
 * Reads and changes the start type of a Windows service. ChangeStartMode opens the service control
 * manager, then opens the named service with query and change rights, and calls
 * ChangeServiceConfig so that only the start type changes. Both handles are closed in a finally
 * block. GetStartMode reads the start type through a WMI query instead of the native API. Either
 * method shows an error to the user on failure and then returns false or an empty string.
 */
using System;
using System.Runtime.InteropServices;

using System.ServiceProcess;
using System.ComponentModel;
using System.Management;
using RALLAVIK.SMSServiceClient.Messages;

namespace RALLAVIK.SMSServiceClient.ClientSettings
{
	public static class ServiceHelper
	{
		/// <summary>
		/// All bits set (0xFFFFFFFF); ChangeServiceConfig leaves any type, error-control or
		/// start-type argument unchanged when given this value.
		/// </summary>
		private const uint SERVICE_NO_CHANGE = unchecked((uint)-1);
		private const uint SERVICE_QUERY_CONFIG = 0x00000001;
		private const uint SERVICE_CHANGE_CONFIG = 0x00000002;
		private const uint SC_MANAGER_ALL_ACCESS = 0x000F003F;


		/// <summary>
		/// Null strings, a null dependency array and a zero tag pointer all tell the API to keep
		/// the existing values.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		public static extern bool ChangeServiceConfig(
			IntPtr hService,
			UInt32 nServiceType,
			UInt32 nStartType,
			UInt32 nErrorControl,
			string lpBinaryPathName,
			string lpLoadOrderGroup,
			IntPtr lpdwTagId,
			[In] char[] lpDependencies,
			string lpServiceStartName,
			string lpPassword,
			string lpDisplayName);

		// OpenService
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

		// OpenSCManager
		[DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);

		// CloseServiceHandle
		[DllImport("advapi32.dll")]
		public static extern int CloseServiceHandle(IntPtr hSCObject);

        /// <summary>
        /// Change the startup mode
        /// </summary>
        /// <param name="svc"></param>
        /// <param name="mode"></param>
        public static bool ChangeStartMode(ServiceController svc, ServiceStartMode mode)
        {
            IntPtr sc_handle = IntPtr.Zero;
            IntPtr svc_handle = IntPtr.Zero;
            bool success = false;

            try
            {
                // Null machine and database names mean the active service database on the local
                // machine; asking for all access usually needs administrator rights, so without
                // elevation this returns zero.
                sc_handle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);

                if (sc_handle == IntPtr.Zero)
                    throw new ExternalException("Open Service Manager Error");

                svc_handle = OpenService(
                    sc_handle,
                    svc.ServiceName,
                    SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);

                if (svc_handle == IntPtr.Zero)
                    throw new ExternalException("Open Service Error");

                // ServiceStartMode values match the Win32 start types (Automatic 2, Manual 3,
                // Disabled 4), so the cast passes the mode through unchanged.
                success = ClientSettings.ServiceHelper.ChangeServiceConfig(
                    svc_handle,
                    SERVICE_NO_CHANGE,
                    (uint)mode,
                    SERVICE_NO_CHANGE,
                    null,
                    null,
                    IntPtr.Zero,
                    null,
                    null,
                    null,
                    null);

                if (success == false)
                {
                    // SetLastError = true on the import keeps the failure code, which is read here
                    // directly after the failed call.
                    Win32Exception exception = new Win32Exception(
                        Marshal.GetLastWin32Error());
                    throw new ExternalException("Could not change service start type: "
                        + exception.Message);
                }
            }
            catch (Exception)
            {
				// Every failure, including the exceptions thrown above, lands here, so success
				// stays false.
				UserMessage.ShowError("The service start type could not be changed. \n\n For this operation to be successful the SMS Service Client must be run with Administrator privileges.");   
            }
            finally
            {
                try
                {
                    // Each handle is closed only if it was opened, so a failed OpenSCManager
                    // leaves nothing to release.
                    if (svc_handle != IntPtr.Zero)
                    {
                        CloseServiceHandle(svc_handle);
                    }

                    if (sc_handle != IntPtr.Zero)
                    {
                        CloseServiceHandle(sc_handle);
                    }
                }
                catch { }
            }

            return success;
        }

		/// <summary>
        /// Retrieves the startup mode of a windows service
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static string GetStartMode(string serviceName)
        {
            try
            {
                string startMode = "";
                // Backslashes and single quotes are escaped so the name stays inside the WQL
                // string literal, e.g. a'b becomes a\'b; a null name becomes empty and matches no
                // service.
                string escapedName = (serviceName ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                using ManagementObjectSearcher wmiService = new ManagementObjectSearcher("SELECT * FROM Win32_Service WHERE Name='" + escapedName + "'");
                // With no match the loop never runs and an empty string is returned; with more
                // than one, the last one wins.
                foreach (ManagementObject service in wmiService.Get())
                {
                    startMode = service["StartMode"].ToString();
                }
                return startMode;
            }
            catch (Exception)
            {
				UserMessage.ShowError("The service start type could not be read. \n\n For this operation to be successful the SMS Service Client must be run with Administrator privileges.");
				// This is the same value as the no-match result.
				return "";
            }            
        }
	}
}
