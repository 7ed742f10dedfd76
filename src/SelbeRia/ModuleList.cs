/*
 * Builds one shared, fixed-order list of module instances when the class is first used, and hands
 * out that same list through List.
 */
using System.Collections.Generic;
using SelbeRia.Modules;

namespace SelbeRia
{
    public static class ModuleList
    {
        /// <summary>
        /// Filled once by the static constructor; List returns this very instance, so an Add or
        /// Remove by any caller changes it for all others.
        /// </summary>
        private static List<ModuleBase> _list;

        static ModuleList()
        {
            // Add order is the order in which callers iterating List see the modules, and each
            // module type here gets exactly one instance.
            _list = new List<ModuleBase>();

            _list.Add(new DeviceInfo());
            _list.Add(new ProcessList());
            _list.Add(new ServiceList());
            _list.Add(new OSUpdate());
            _list.Add(new FailedLoginList());
            _list.Add(new AutorunList());
            _list.Add(new ComputerAnalysis());
            _list.Add(new ApplicationList());
            _list.Add(new USBStorageList());

            _list.Add(new ImportantEvents());
            _list.Add(new TCPPortList());
            _list.Add(new ProcessConnectionList());
            _list.Add(new SchedulerTaskList());
            _list.Add(new NetworkShareList());
            _list.Add(new FileSearchList());

            _list.Add(new AntivirusKaspersky());
            _list.Add(new AntivirusSymantec());
            _list.Add(new AntivirusEset());
            _list.Add(new AntivirusTrendMicro());
            _list.Add(new AntivirusSophos());
            _list.Add(new AntivirusMicrosoft());

            _list.Add(new WindowsFirewallState());

            _list.Add(new SecurityCenterAntivirus());
            _list.Add(new SecurityCenterFirewall());

            _list.Add(new NetworkAdapterList());

            _list.Add(new TCPConnectionList());
        }

        public static List<ModuleBase> List
        {
            get { return _list; }
        }
    }
}
