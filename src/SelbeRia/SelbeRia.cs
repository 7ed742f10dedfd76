using System.ServiceProcess;
using System.Threading;

namespace SelbeRia
{
    public class SelbeRia : ServiceBase
    {
        private Scheduler scheduler;
        private AutoResetEvent _waiter;
        private static SelbeRia _instance;
        public static SelbeRia Instance { get => _instance; set => _instance = value; }


        public SelbeRia(AutoResetEvent waiter)
        {
            this._waiter = waiter;
            _instance = this;
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            scheduler = new Scheduler(this._waiter, false);
            scheduler.Start();
        }

        protected override void OnStop()
        {
            base.OnStop();
            if(scheduler != null)
            {
                scheduler.Stop();
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            if (scheduler != null)
            {
                scheduler.Stop();
            }
        }

        protected override void OnContinue()
        {
            base.OnContinue();
            scheduler = new Scheduler(this._waiter, false);
            scheduler.Start();
        }
    }

}
