using System.ServiceProcess;
using System.Threading;

namespace SelbeRia
{
    public static class ServiceDescription
    {
        public const string ServiceName = "SelbeRia";

        public static void RunService(AutoResetEvent waiter)
        {
            SelbeRia service = new SelbeRia(waiter);
            service.ServiceName = ServiceName;
            ServiceBase.Run(service);
        }
    }
}
