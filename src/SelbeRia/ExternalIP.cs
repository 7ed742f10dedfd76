using System;
using System.Threading;

namespace SelbeRia
{
    public class ExternalIP
    {
        private static int interval;
        private static string value;

        private static Thread ipThread;
        private static int elapsed;

        static ExternalIP()
        {
            interval = 3600000;
            ipThread = new Thread(UpdateIP);
            ipThread.Name = "external_ip_discovery";
            ipThread.IsBackground = true;
            elapsed = 0;
            Update();
            ipThread.Start();
        }

        public static string Value { get => value; }

        private static void UpdateIP()
        {
            while (true)
            {
                if (elapsed >= interval)
                {
                    elapsed = 0;
                    Update();
                }
                Thread.Sleep(1000);
                elapsed += 1000;
            }
        }

        private static void Update()
        {
            APIClient c = new APIClient(null);
            string oldValue = value;
            try
            {
                value = c.DownloadString(Scheduler.ExternalIPUrl);
                value = value.Trim();
            }
            catch(Exception e)
            {
                value = oldValue;
                Logger.Log("Error while getting external IP:", false);
                Logger.Log(e.Message ?? "", false);
                Logger.Log(e.StackTrace ?? "", false);
            }
        }
    }
}
