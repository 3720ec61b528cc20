/*
 * Verifies a Windows service: that it exists and, for each expected value that is set, that its
 * current state, start mode and logon account match, ignoring case. ServiceController finds the
 * service, while the start mode and account come from WMI Win32_Service instances looked up again
 * by the same name. Every mismatch is appended to Message on its own line, so one run can report
 * several failures, and Execute returns true only when none occurred.
 */
using System;
using System.Management;
using System.ServiceProcess;
namespace TaldaLio.NDiagnostics
{
    public class WindowsServiceTask : DiagnosticTask
    {
        public string ServiceName
        {
            get;
            set;
        }
        public string ServiceStatus
        {
            get;
            set;
        }
        public string StartupType
        {
            get;
            set;
        }
        public string StartupAccount
        {
            get;
            set;
        }
        public WindowsServiceTask(TaskGroup group, string name, string serviceName, string serviceStatus, string startupType, string startupAccount)
        {
            this.taskGroup = group;
            Name = name;
            ServiceName = serviceName;
            ServiceStatus = serviceStatus;
            StartupType = startupType;
            StartupAccount = startupAccount;
            Status = TaskStatus.NotRun;
        }
        public override bool Execute()
        {
            // A null result means no installed service has this name, and every other check is
            // then skipped.
            ServiceController serviceController = GetServiceController(ServiceName);
            Status = TaskStatus.Completed;
            Message = string.Empty;
            if (serviceController == null)
            {
                Status = TaskStatus.Error;
                Message = Message + (Message.Length > 0 ? "\n" : "") + "The Windows Service '" + ServiceName + "' could not be found.";
            }
            else
            {
                if (!string.IsNullOrEmpty(ServiceStatus))
                {
                    // The comparison is against the ServiceControllerStatus member name, so
                    // ServiceStatus should be text such as "Running" or "Stopped".
                    if (!serviceController.Status.ToString().Equals(ServiceStatus, StringComparison.CurrentCultureIgnoreCase))
                    {
                        Status = TaskStatus.Error;
                        Message = Message + (Message.Length > 0 ? "\n" : "") + "The Windows Server status should be '" + ServiceStatus + "' but is currently '" + serviceController.Status.ToString() + "'.";
                    }
                }
                if (!string.IsNullOrEmpty(StartupType))
                {
                    // Returns an empty string when WMI lists no service of this name, which then
                    // fails against any non-empty StartupType.
                    string serviceStartupType = GetStartupType(ServiceName);
                    if (!serviceStartupType.Equals(StartupType, StringComparison.CurrentCultureIgnoreCase))
                    {
                        Status = TaskStatus.Error;
                        Message = Message + (Message.Length > 0 ? "\n" : "") + string.Format("The Windows Service Startup Type should be '{0}' but is currently '{1}'.", StartupType, serviceStartupType);
                    }
                }
                if (!string.IsNullOrEmpty(StartupAccount))
                {
                    string serviceStartupAccount = GetStartupAccount(ServiceName);
                    // The static String.Equals accepts null on either side, so a null account
                    // compares as unequal.
                    if (!String.Equals(StartupAccount, serviceStartupAccount, StringComparison.CurrentCultureIgnoreCase))
                    {
                        Status = TaskStatus.Error;
                        Message = Message + (Message.Length > 0 ? "\n" : "") + string.Format("The Windows Service Startup Account should be '{0}' but is currently '{1}'.", StartupAccount, serviceStartupAccount);
                    }
                }
                // The single controller kept by GetServiceController belongs to this method and is
                // released here.
                serviceController.Dispose();
            }
            return Message.Length == 0;
        }
        private ServiceController GetServiceController(string serviceName)
        {
            ServiceController controller = null;
            // Enumerates all services, keeps the first name match (ignoring case) and disposes
            // every other controller, so the caller has to dispose only the returned one.
            foreach (ServiceController sc in ServiceController.GetServices())
            {
                if (controller == null && sc.ServiceName.Equals(serviceName, StringComparison.CurrentCultureIgnoreCase))
                {
                    controller = sc;
                    continue;
                }
                sc.Dispose();
            }
            return controller;
        }
        /// <summary>
        /// Reads the Win32_Service StartMode value, such as "Auto", "Manual" or "Disabled", for the
        /// first service whose Name matches.
        /// </summary>
        private string GetStartupType(string serviceName)
        {
            string startupType = string.Empty;
            using (ManagementClass managementClass = new ManagementClass("WIN32_Service"))
            using (ManagementObjectCollection instances = managementClass.GetInstances())
            {
                foreach (ManagementObject instance in instances)
                {
                    // Each instance is disposed as the loop moves on, including the matching one
                    // once its value has been read.
                    using (instance)
                    {
                        if (instance.GetPropertyValue("Name").ToString().Equals(serviceName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            startupType = instance.GetPropertyValue("StartMode").ToString();
                            break;
                        }
                    }
                }
            }
            return startupType;
        }
        /// <summary>
        /// Performs the same WMI lookup as GetStartupType but returns the StartName logon account
        /// instead, or an empty string when no service matches.
        /// </summary>
        private string GetStartupAccount(string serviceName)
        {
            string startupAccount = string.Empty;
            using (ManagementClass managementClass = new ManagementClass("WIN32_Service"))
            using (ManagementObjectCollection instances = managementClass.GetInstances())
            {
                foreach (ManagementObject instance in instances)
                {
                    using (instance)
                    {
                        if (instance.GetPropertyValue("Name").ToString().Equals(serviceName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            startupAccount = instance.GetPropertyValue("StartName").ToString();
                            break;
                        }
                    }
                }
            }
            return startupAccount;
        }
    }
}
