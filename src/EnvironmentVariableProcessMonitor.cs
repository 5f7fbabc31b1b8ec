/*
 * Decides whether the server's child processes are up or gone by parsing the tab-separated lines
 * printed by the IEnvironmentVariableTool, plus a check for leftover ruby starter scripts.
 * WaitUntil refreshes the tool output before every check. The other query methods and the kill
 * method read whatever the last refresh produced, and pass PIDs to PidProcessMonitor.
 */
using Elysium.EsciRemoteWindowsService;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Elysium.TransServer.Service
{

    public class EnvironmentVariableProcessMonitor
    {
        private readonly IEnvironmentVariableTool command;
        private readonly int balancerMemberStartPort;
        private readonly int balancerMemberNum;
        private readonly PidProcessMonitor pidProcessMonitor;
        private readonly ElysiumTransServerServiceRb transServerServiceRb;

        /// <summary>
        /// Recomputed on each access from the last refreshed output; an empty Result gives one
        /// empty element.
        /// </summary>
        private string[] ResultArray {
            get
            {
                return command.Result.Split(del, StringSplitOptions.None);
            }
            
        }
        private readonly string[] del = new string[] { Environment.NewLine };

        public EnvironmentVariableProcessMonitor(IEnvironmentVariableTool command,
                                                  int balancerPort, int balancerNum,
                                                  PidProcessMonitor pidProcessMonitor)
        {
            this.command = command;
            this.balancerMemberStartPort = balancerPort;
            this.balancerMemberNum = balancerNum;
            this.pidProcessMonitor = pidProcessMonitor;
            this.transServerServiceRb = new ElysiumTransServerServiceRb(pidProcessMonitor);
        }

        public bool WaitUntilNoProcessesRunning(int timeout, int duration)
        {
            return WaitUntil(() => IsNoProcessesRunning(), timeout, duration);
        }

        public bool WaitUntilAllProcessesRunning(int timeout, int duration, Process rootProcess)
        {
            // Also finishes once the root process exits, so the caller must check HasExited to
            // tell success from an early exit.
            return WaitUntil(() => IsAllProcessesRunning() || rootProcess.HasExited,
                             timeout, duration);
        }

        public List<string> FailedToRunProcesses()
        {
            List<string> failedToRunProcesses = new List<string>();
            if (!IsKloggrRunning())
            {
                failedToRunProcesses.Add("Kloggr");
            }
            if (!IsRailsProcessRunning())
            {
                failedToRunProcesses.Add("Rails");
            }

            return failedToRunProcesses;
        }

        public bool IsAllProcessesRunning()
        {
            return IsKloggrRunning() && IsRailsProcessRunning();
        }

        private bool IsNoProcessesRunning()
        {
            // Needs both an empty tool output and no matching ruby starter process.
            return string.IsNullOrEmpty(command.Result) && !transServerServiceRb.Exists();
        }
        
        public void KillAllProcesses()
        {
            foreach (var item in ResultArray)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    // Each non-empty line must carry the PID in its second tab-separated column;
                    // otherwise the indexing or int.Parse throws.
                    var pidStr = item.Split('\t')[1];
                    int pid = int.Parse(pidStr);
                    pidProcessMonitor.KillSafelyWithEventLogging(pid);
                }
            }
            // Kills act on the PIDs from the last refresh; no refresh happens here.
            transServerServiceRb.KillAll();
        }

        private bool IsProcessRunning(string processName, string exeName, int count = 2)
        {
            int i = 0;
            foreach (var item in ResultArray)
            {
                string[] valuesOfCols = item.Split('\t');

                // A line counts when any column equals the name exactly and any column equals the
                // executable. At least count such lines are required.
                if ((Array.IndexOf(valuesOfCols, processName) >= 0)
                    &&
                    (Array.IndexOf(valuesOfCols, exeName) >= 0))
                {
                    i++;
                }
            }
            return i >= count;
        }

        private bool IsKloggrRunning()
        {
            return IsProcessRunning("Kloggr", "ruby.exe", 2);
        }

        private bool IsRailsProcessRunning()
        {
            bool isRailsRunning = true;
            // Each balancer member gets its own label. With start port 3000 and two members, Rails
            // 3000 and Rails 3001 each need two ruby.exe lines. A member count of zero yields
            // true.
            for (int i = 0; i < balancerMemberNum; i++)
            {
                string processName = $"Rails {balancerMemberStartPort + i}";
                isRailsRunning &= IsProcessRunning(processName, "ruby.exe", 2);
            }
            return isRailsRunning;
        }

        private bool WaitUntil(Func<bool> isFinished, int timeoutSec, int durationSec)
        {
            var timeout = TimeSpan.FromSeconds(timeoutSec);
            var duration = durationSec * 1000;
            var start = DateTime.Now;

            // The predicate runs before the timeout check, so it is tried at least once. With
            // timeout 300 and duration 5 there are about 60 polls, plus the time each refresh
            // takes.
            while (true)
            {
                command.Refresh();
                if (isFinished())
                {
                    return true;
                }
                if (DateTime.Now - start > timeout)
                {
                    return false;
                }

                Thread.Sleep(duration);
            }
        }
    }
}
