/*
 * Finds running ruby processes whose command line contains ruby ElysiumTransServerService.rb
 * start, reading each candidate's command line through WMI. It then kills them through the shared
 * PidProcessMonitor.
 */
using Elysium.EsciRemoteWindowsService;
using System;
using System.Diagnostics;
using System.Management;
using System.Text.RegularExpressions;

namespace Elysium.TransServer.Service
{
    class ElysiumTransServerServiceRb
    {
        private readonly PidProcessMonitor processMonitor;

        internal ElysiumTransServerServiceRb(PidProcessMonitor processMonitor)
        {
            this.processMonitor = processMonitor;
        }

        public void KillAll()
        {
            int[] processIds = GetProcessIds();
            foreach (int pid in processIds)
            {
                processMonitor.KillSafelyWithEventLogging(pid);
            }
        }


        /// <summary>
        /// Filters by process name first, then runs one WMI query per candidate ID. The pattern is
        /// unanchored, so it matches anywhere in the command line. Returns an empty array when
        /// nothing matches.
        /// </summary>
        public int[] GetProcessIds()
        {
            int[] processIds = new int[0];
            var searcher = new ManagementObjectSearcher();
            var processes = Process.GetProcessesByName("ruby");

            foreach (var p in processes)
            {
                searcher.Query.QueryString =
                    $"SELECT * FROM Win32_Process WHERE ProcessId = {p.Id}";

                var results = searcher.Get();
                foreach (var process in results)
                {
                    var cmd = process["CommandLine"]?.ToString();
                    // A null CommandLine skips the process instead of failing.
                    if (cmd != null)
                    {
                        if (Regex.IsMatch(cmd, "ruby ElysiumTransServerService.rb start"))
                        {
                            // The array grows by one slot per match, so IDs stay in enumeration
                            // order.
                            Array.Resize(ref processIds, processIds.Length + 1);
                            processIds[processIds.Length - 1] = p.Id;
                        }
                    }
                    process.Dispose();
                }
                results.Dispose();
                p.Dispose();
            }
            searcher.Dispose();

            return processIds;
        }

        public bool Exists()
        {
            return GetProcessIds().Length != 0;
        }
    }
}
