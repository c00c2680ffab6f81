// Stand-in for the Windows service manager (System.ServiceProcess), whose ServiceController
// throws NotImplementedException under Mono. A service's status is the word (Stopped or Running)
// in the file <ServiceName>.status in the current folder; no such file means no such service.
using System;
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        public string ServiceName { get; set; }

        private string StatusFile
        {
            get { return ServiceName + ".status"; }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(StatusFile))
                {
                    throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                }
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(StatusFile).Trim());
            }
        }

        // Status is read from the file each time, so there is nothing cached to drop.
        public void Refresh()
        {
        }

        public void Start()
        {
            File.WriteAllText(StatusFile, ServiceControllerStatus.Running.ToString());
        }
    }
}
