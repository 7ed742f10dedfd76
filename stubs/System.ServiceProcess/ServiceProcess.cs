// Stand-in for the Windows service manager (System.ServiceProcess) on machines without it.
// Its state is a folder, $SCM_HOME or else /tmp/scm: a service is a file named after it, whose first
// line is its status (Stopped, Running, Paused) and whose second line is its binpath. stubs/sc.exe
// creates and deletes those files.
using System.IO;
using System.Threading;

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

    internal static class ServiceManager
    {
        public static string PathOf(string serviceName)
        {
            string home = Environment.GetEnvironmentVariable("SCM_HOME");
            return Path.Combine(string.IsNullOrEmpty(home) ? "/tmp/scm" : home, serviceName);
        }

        /// <summary>The service's status, or null when there is no such service.</summary>
        public static ServiceControllerStatus? Read(string serviceName)
        {
            try
            {
                return Enum.Parse<ServiceControllerStatus>(File.ReadAllLines(PathOf(serviceName))[0].Trim());
            }
            catch (IOException)
            {
                return null;
            }
        }

        public static void Write(string serviceName, ServiceControllerStatus status)
        {
            string path = PathOf(serviceName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            File.WriteAllLines(path, new[] { status.ToString(), lines.Length > 1 ? lines[1] : "" });
        }
    }

    public class ServiceController : IDisposable
    {
        private readonly string _name;

        public ServiceController(string name)
        {
            _name = name;
        }

        public string ServiceName
        {
            get
            {
                if (ServiceManager.Read(_name) == null)
                {
                    throw new InvalidOperationException("Service " + _name + " was not found on computer '.'.");
                }
                return _name;
            }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                return ServiceManager.Read(ServiceName).Value;
            }
        }

        public bool CanStop => Status == ServiceControllerStatus.Running;

        public void Start()
        {
            ServiceManager.Write(ServiceName, ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            ServiceManager.Write(ServiceName, ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
            {
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }
    }

    public class ServiceBase
    {
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnContinue()
        {
        }

        /// <summary>Marks the service Running, starts it, then follows its status until it is Stopped or gone.</summary>
        public static void Run(ServiceBase service)
        {
            ServiceManager.Write(service.ServiceName, ServiceControllerStatus.Running);
            service.OnStart(new string[0]);
            ServiceControllerStatus last = ServiceControllerStatus.Running;
            while (true)
            {
                Thread.Sleep(250);
                ServiceControllerStatus status = ServiceManager.Read(service.ServiceName) ?? ServiceControllerStatus.Stopped;
                if (status == ServiceControllerStatus.Stopped)
                {
                    service.OnStop();
                    return;
                }
                if (status == ServiceControllerStatus.Paused && last != ServiceControllerStatus.Paused)
                {
                    service.OnPause();
                }
                else if (status == ServiceControllerStatus.Running && last == ServiceControllerStatus.Paused)
                {
                    service.OnContinue();
                }
                last = status;
            }
        }
    }
}
