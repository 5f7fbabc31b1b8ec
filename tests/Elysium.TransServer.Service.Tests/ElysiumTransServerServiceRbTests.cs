/*
 * Checks that ElysiumTransServerServiceRb picks out, among processes named ruby, only the one
 * running ElysiumTransServerService.rb. It also checks that KillAll ends that process while a
 * process running another script keeps running.
 */
using Elysium.EsciRemoteWindowsService;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Elysium.TransServer.Service.Tests
{
    public class ElysiumTransServerServiceRbTests
    {
        /// <summary>
        /// Runs a copy of the shell named ruby on a script that waits for its input to close.
        /// </summary>
        private static Process StartRuby(string dir, string script)
        {
            // The script only reads a line, so it blocks until its redirected input is closed.
            File.WriteAllText(Path.Combine(dir, script), "read line\n");
            var info = new ProcessStartInfo(Path.Combine(dir, "ruby"), $"{script} start")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            return Process.Start(info);
        }

        [Fact]
        public void FindsAndKillsOnlyTheServiceScript()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // Copying the shell under the name ruby gives both processes the same program name, so
            // only the script argument tells them apart.
            File.Copy("/bin/sh", Path.Combine(dir, "ruby"));
            var service = StartRuby(dir, "ElysiumTransServerService.rb");
            var other = StartRuby(dir, "Other.rb");
            var rb = new ElysiumTransServerServiceRb(new PidProcessMonitor(new EventLogger(Version.serviceName, 810, 818, 819)));

            Assert.Equal(new[] { service.Id }, rb.GetProcessIds());
            rb.KillAll();
            Assert.True(service.WaitForExit(10000));
            Assert.False(rb.Exists());
            Assert.False(other.HasExited);

            // Closing its input lets the other script's read return, so that process exits before
            // the folder is deleted.
            other.StandardInput.Close();
            other.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
