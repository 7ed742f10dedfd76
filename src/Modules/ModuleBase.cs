using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using System.Threading.Tasks;
using System.Threading;

namespace SelbeRia.Modules
{
    public abstract class ModuleBase
    {
        private int _interval = 10000;
        private bool _running;
        private Thread _t;

        protected List<string> _policyCodes;
        protected Dictionary<string, Action<Policy>> _policyFuncs;
        protected List<Policy> _policies;

        public ModuleBase()
        {
            _policyCodes = new List<string>();
            _policyFuncs = new Dictionary<string, Action<Policy>>();
        }

        public void Start(APIClient apiclient)
        {
            ApiClient = apiclient;

            _t = new Thread(ThreadWork);
            _t.IsBackground = true;
            _running = true;
            _t.Start();
        }
        public void Stop()
        {
            _running = false;
            try { if (_t != null) _t.Abort(); } catch (Exception) { }
        }

        protected APIClient ApiClient { get; set; }
        private async void ThreadWork()
        {
            try
            {
                await Collect();
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message, false);
                Logger.Log(ex.StackTrace, false);
            }

            try
            {
                await ExecutePolicies();
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message, false);
                Logger.Log(ex.StackTrace, false);
            }
        }
        public void UpdatePolicies(JArray policyList)
        {
            List<Policy> policies = new List<Policy>();
            foreach (JObject item in policyList)
            {
                Policy p = new Policy(item);
                policies.Add(p);
            }
            this._policies = policies;
        }

        protected abstract Task<dynamic> Collect();
        protected abstract Task<dynamic> ExecutePolicies();
        public abstract Task<dynamic> Send();

        public JArray GetPolicyCodesJArray()
        {
            JArray res = new JArray();
            foreach (var item in _policyCodes)
            {
                res.Add(item);
            }
            return res;
        }

        public abstract string ModuleId { get; }
    }
}
