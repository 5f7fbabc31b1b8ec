/*
 * Checks EnvironmentVariableProcessMonitor against tab-separated listing rows of name, pid and
 * program. It covers which names count as running, which are reported as failed, and which pids
 * get killed.
 */
using Elysium.EsciRemoteWindowsService;
using System.Diagnostics;
using Xunit;

namespace Elysium.TransServer.Service.Tests
{
    public class EnvironmentVariableProcessMonitorTests
    {
        /// <summary>
        /// Stands in for EnvironmentVariableTool.exe with a listing the test sets.
        /// </summary>
        private class ListingTool : IEnvironmentVariableTool
        {
            /// <summary>
            /// Refresh does nothing, so each check reads whatever listing the test set last.
            /// </summary>
            public string Result { get; set; }

            public void Refresh()
            {
            }
        }

        private static EnvironmentVariableProcessMonitor Monitor(ListingTool tool)
        {
            // With 3000 and 2, the expected Rails members are Rails 3000 and Rails 3001.
            return new EnvironmentVariableProcessMonitor(tool, 3000, 2,
                new PidProcessMonitor(new EventLogger(Version.serviceName, 810, 818, 819)));
        }

        private static string Rows(params string[] names)
        {
            var rows = "";
            foreach (var name in names)
            {
                // Each name gets two rows with the program ruby.exe, which is what a name needs in
                // order to pass.
                rows += $"{name}\t100\truby.exe\n{name}\t101\truby.exe\n";
            }
            return rows;
        }

        [Fact]
        public void AllRunningOnlyWhenKloggrAndEveryRailsMemberHaveTwoRubyRows()
        {
            var tool = new ListingTool { Result = Rows("Kloggr", "Rails 3000", "Rails 3001") };
            var monitor = Monitor(tool);
            Assert.True(monitor.IsAllProcessesRunning());
            Assert.Empty(monitor.FailedToRunProcesses());

            // One of the two Rails 3001 rows runs cmd.exe, so that member fails and is reported
            // under the group name Rails.
            tool.Result = Rows("Kloggr", "Rails 3000") + "Rails 3001\t102\truby.exe\nRails 3001\t103\tcmd.exe\n";
            Assert.False(monitor.IsAllProcessesRunning());
            Assert.Equal(new[] { "Rails" }, monitor.FailedToRunProcesses());

            // An extra Rails 3002 does not make up for the missing Rails 3000.
            tool.Result = Rows("Kloggr", "Rails 3001", "Rails 3002");
            Assert.Equal(new[] { "Rails" }, monitor.FailedToRunProcesses());

            // Kloggr with a single row fails.
            tool.Result = Rows("Rails 3000", "Rails 3001") + "Kloggr\t104\truby.exe\n";
            Assert.Equal(new[] { "Kloggr" }, monitor.FailedToRunProcesses());
        }

        [Fact]
        public void KillAllProcessesKillsThePidInEachRowsSecondColumn()
        {
            var first = Process.Start("sleep", "60");
            var second = Process.Start("sleep", "60");
            // Killing takes the pid from each row's second column, and these rows need not pass
            // the running check.
            var tool = new ListingTool { Result = $"Kloggr\t{first.Id}\truby.exe\nRails 3000\t{second.Id}\truby.exe\n" };

            Monitor(tool).KillAllProcesses();

            Assert.True(first.WaitForExit(10000));
            Assert.True(second.WaitForExit(10000));
        }
    }
}
