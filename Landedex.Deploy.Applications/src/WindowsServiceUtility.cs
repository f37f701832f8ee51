/*
 * Creates, starts, stops, deletes and inspects Windows services by name. It uses WMI's
 * Win32_Service class for creation, deletion and property lookups, and ServiceController for start
 * and stop. The nested enums supply the numeric values written into the WMI create call and name
 * the codes that those WMI methods return. Start and stop block for up to 60 seconds. WMI outcomes
 * come back as ServiceReturnValue codes rather than exceptions, except where the call itself
 * fails.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;

namespace Landedex.Deploy.Applications
{
    public class WindowsServiceUtility
    {
        /// <summary>
        /// Flag values for Win32_Service's ServiceType; CreateService passes OwnProcess (0x10).
        /// </summary>
        public enum ServiceType : uint
        {
            KernelDriver = 0x00000001,
            FileSystemDriver = 0x00000002,
            Adapter = 0x00000004,
            RecognizerDriver = 0x00000008,
            OwnProcess = 0x00000010,
            ShareProcess = 0x00000020,
            Interactive = 0x00000100
        }

        /// <summary>
        /// ErrorControl values; CreateService passes UserIsNotified (1).
        /// </summary>
        public enum OnError
        {
            UserIsNotNotified = 0,
            UserIsNotified = 1,
            SystemRestartedLastGoodConfiguraion = 2,
            SystemAttemptStartWithGoodConfiguration = 3
        }

        public enum ServiceState
        {
            Running = 0,
            Stopped = 1,
            Paused = 2,
            StartPending = 3,
            StopPending = 4,
            PausePending = 5,
            ContinuePending = 6,
        }

        /// <summary>
        /// StartMode values; CreateService passes Automatic (2).
        /// </summary>
        public enum ServiceStartMode
        {
            Boot = 0,
            System = 1,
            Automatic = 2,
            Manual = 3,
            Disabled = 4,
        }

        /// <summary>
        /// Return codes of the Win32_Service methods, where 0 means success; DeleteService also
        /// reports ServiceNotFound (25) itself when WMI cannot find the service.
        /// </summary>
        public enum ServiceReturnValue : uint
        {
            Success = 0,
            NotSupported = 1,
            AccessDenied = 2,
            DependentServicesRunning = 3,
            InvalidServiceControl = 4,
            ServiceCannotAcceptControl = 5,
            ServiceNotActive = 6,
            ServiceRequestTimeout = 7,
            UnknownFailure = 8,
            PathNotFound = 9,
            ServiceAlreadyRunning = 10,
            ServiceDatabaseLocked = 11,
            ServiceDependencyDeleted = 12,
            ServiceDependencyFailure = 13,
            ServiceDisabled = 14,
            ServiceLogonFailure = 15,
            ServiceMarkedForDeletion = 16,
            ServiceNoThread = 17,
            StatusCircularDependency = 18,
            StatusDuplicateName = 19,
            StatusInvalidName = 20,
            StatusInvalidParameter = 21,
            StatusInvalidServiceAccount = 22,
            StatusServiceExists = 23,
            ServiceAlreadyPaused = 24,
            ServiceNotFound = 25,
        }

        /// <summary>
        /// Calls Win32_Service.Create for an own-process service that starts automatically and
        /// notifies the user on errors, with desktop interaction, load-order groups and
        /// dependencies left off. A non-zero WMI code, such as StatusServiceExists (23), is
        /// returned rather than thrown; only a failing WMI call is wrapped in an exception.
        /// </summary>
        public static ServiceReturnValue CreateService(string servicePath, string serviceName, string serviceDisplayName, string serviceUsername, string servicePassword)
        {
            ManagementClass managementClass = new ManagementClass("Win32_Service");
            ManagementBaseObject inParams = managementClass.GetMethodParameters("create");

            inParams["Name"] = serviceName;
            inParams["DisplayName"] = serviceDisplayName;
            inParams["PathName"] = servicePath;
            inParams["ServiceType"] = ServiceType.OwnProcess;
            inParams["ErrorControl"] = OnError.UserIsNotified;
            inParams["StartMode"] = ServiceStartMode.Automatic;
            inParams["DesktopInteract"] = false;
            inParams["StartName"] = serviceUsername; //Eg: @".\NetworkService";
            inParams["StartPassword"] = servicePassword;
            inParams["LoadOrderGroup"] = null;
            inParams["LoadOrderGroupDependencies"] = null;
            inParams["ServiceDependencies"] = null;

            try
            {
                return (ServiceReturnValue)managementClass.InvokeMethod("create", inParams, null)["ReturnValue"]; ;
            }
            catch (Exception ex)
            {
                throw new Exception("Cannot create Windows service.", ex);
            }
        }

        /// <summary>
        /// Start is called only when the service is neither Running nor StartPending, but the wait
        /// happens in every case, so a service that is already starting is simply waited on. A
        /// 60-second timeout or any controller error is rethrown, wrapped with the service name.
        /// </summary>
        public static void StartService(string serviceName)
        {
            Trace.TraceInformation("Starting service '{0}'", serviceName);
            var service = new ServiceController(serviceName);
            try
            {
                if (service.Status != ServiceControllerStatus.Running &&
                    service.Status != ServiceControllerStatus.StartPending)
                {
                    Trace.TraceInformation("Service '{0}' is not running. Starting...", serviceName);
                    service.Start();
                }
                Trace.TraceInformation("Waiting for service '{0}' to start", serviceName);
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                Trace.TraceInformation("Service '{0}' started", serviceName);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Cannot start service '{0}'.", serviceName), ex);
            }
        }

        /// <summary>
        /// Mirror of StartService: Stop is sent only if the service is not already Stopped or
        /// StopPending, followed by the same 60-second wait and the same wrapping.
        /// </summary>
        public static void StopService(string serviceName)
        {
            Trace.TraceInformation("Stopping service '{0}'", serviceName);
            var service = new ServiceController(serviceName);
            try
            {
                if (service.Status != ServiceControllerStatus.Stopped &&
                    service.Status != ServiceControllerStatus.StopPending)
                {
                    Trace.TraceInformation("Service '{0}' is not stopped. Stopping...", serviceName);
                    service.Stop();
                }
                Trace.TraceInformation("Waiting for service '{0}' to stop", serviceName);
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                Trace.TraceInformation("Service '{0}' stopped", serviceName);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Cannot stop service '{0}'.", serviceName), ex);
            }
        }

        /// <summary>
        /// Binds to the service by its key name. A WMI NotFound error becomes ServiceNotFound, and
        /// any other WMI error is rethrown.
        /// </summary>
        public static ServiceReturnValue DeleteService(string serviceName)
        {
            var path = new ManagementPath(string.Format("Win32_Service.Name='{0}'", serviceName));
            using (var managedObject = new ManagementObject(path))
            {
                try
                {
                    return (ServiceReturnValue)managedObject.InvokeMethod("Delete", null, null)["ReturnValue"];
                }
                catch (ManagementException mex)
                {
                    if (mex.ErrorCode == ManagementStatus.NotFound)
                    {
                        return ServiceReturnValue.ServiceNotFound;
                    }

                    throw mex;
                }
            }
        }

        /// <summary>
        /// Returns the registered command line from PathName, or null when WMI reports no such
        /// service.
        /// </summary>
        public static string GetServicePath(string serviceName)
        {
            var path = new ManagementPath(string.Format("Win32_Service.Name='{0}'", serviceName));
            using (var managedObject = new ManagementObject(path))
            {
                try
                {
                    return managedObject.Properties["PathName"].Value as string;
                }
                catch (ManagementException mex)
                {
                    if (mex.ErrorCode == ManagementStatus.NotFound)
                    {
                        return null;
                    }

                    throw mex;
                }
            }
        }

        /// <summary>
        /// Reads ProcessId through WMI, which Win32_Service reports as 0 for a service that is not
        /// running. There is no NotFound handling here, so a missing service surfaces as a
        /// ManagementException.
        /// </summary>
        public static int GetProcessId(string serviceName)
        {
            var path = new ManagementPath(string.Format("Win32_Service.Name='{0}'", serviceName));
            using (var managedObject = new ManagementObject(path))
            {
                return Convert.ToInt32(managedObject.Properties["ProcessId"].Value);
            }
        }
    }
}
