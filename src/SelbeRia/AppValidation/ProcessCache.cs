using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace SelbeRia.AppValidation
{
    public class ProcessCache
    {
        public class ProcSignature
        {
            public String SignStatus { get; set; }
            public Boolean IsSigned { get; set; }
            public String SignerName { get; set; }
            public Boolean IsOSBinary { get; set; }
            public String Checksum { get; set; }
        }

        public class ProcessEntry
        {
            public String Name { get; set; }
            public String ExecutablePath { get; set; }
            public String Start { get; set; }
            public ProcSignature Signature { get; set; }
        }

        public static ProcessCache Instance { get; } = new ProcessCache();

        private ConcurrentDictionary<String, ProcSignature> signatures = new ConcurrentDictionary<String, ProcSignature>();

        public ProcessEntry FindByPID(String pid)
        {
            try
            {
                using (Process p = Process.GetProcessById(Int32.Parse(pid)))
                {
                    String path = p.MainModule?.FileName;
                    return new ProcessEntry() { Name = p.ProcessName, ExecutablePath = path, Start = p.StartTime.ToString("o"), Signature = GetSignature(path) };
                }
            }
            catch
            {
                return null;
            }
        }

        public ProcessEntry FindFor(ConnectionCache.ConnectionEntryHistory item)
        {
            ConnectionCache.ConnectionEntry c = item.Connection;
            return new ProcessEntry() { Name = c.ProcessName, ExecutablePath = c.ProcessPath, Start = c.ProcessStart, Signature = GetSignature(c.ProcessPath) };
        }

        public void UpdateSignatureForPath(String path, ProcSignature signature)
        {
            signatures[path ?? String.Empty] = signature;
        }

        private ProcSignature GetSignature(String path)
        {
            ProcSignature signature = null;
            signatures.TryGetValue(path ?? String.Empty, out signature);
            return signature;
        }
    }
}
