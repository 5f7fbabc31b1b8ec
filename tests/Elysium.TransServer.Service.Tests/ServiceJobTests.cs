/*
 * Runs the built service under mono-service end to end, with each test working in its own copy of
 * a folder that is laid out once. Tests start or install the service with shell commands. They
 * then check the result from outside, through the listing tool in ROOT/bin, the drive folder and
 * the file event log. Dispose kills whatever a test leaves running before it deletes the copy.
 */
using Elysium.EsciRemoteWindowsService;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Elysium.TransServer.Service.Tests
{
    /// <summary>
    /// Each job end to end through the README's commands, on a copy of a ROOT laid out once by
    /// stubs/layout.
    /// </summary>
    public class ServiceJobTests : IDisposable
    {
        /// <summary>
        /// The assignments send event entries to files under ROOT/eventlog, drive folders to
        /// ROOT/drives and the service pid to the lock file. Run returns without waiting for the
        /// service, so Start polls afterwards.
        /// </summary>
        private const string StartCommand = "MONO_PATH=$ROOT/stubs MONO_EVENTLOG_TYPE=local:$ROOT/eventlog MPR_DRIVES=$ROOT/drives mono-service -l:$ROOT/service.lock -d:$ROOT/bin $ROOT/bin/Elysium.TransServer.Service.exe";
        /// <summary>
        /// kill sends SIGTERM. grep -qs . succeeds only while /proc/pid/cmdline holds a character,
        /// so the command returns only after the service has exited.
        /// </summary>
        private const string StopCommand = "pid=$(cat $ROOT/service.lock); kill $pid; while grep -qs . /proc/$pid/cmdline; do sleep 1; done";
        private const string InstallCommand = "cd $ROOT/bin && mono /usr/lib/mono/4.5/installutil.exe Elysium.TransServer.Service.exe";

        /// <summary>
        /// This field is static, so stubs/layout runs once for the class. Each test then copies the
        /// template, since xUnit builds a new instance for every test.
        /// </summary>
        private static readonly string template = LayOut();
        private readonly string root = NewFolder();
        private readonly PidProcessMonitor pidMonitor = new PidProcessMonitor(new EventLogger(Version.serviceName, 810, 818, 819));

        public ServiceJobTests()
        {
            // The '/.' suffix copies hidden entries too, and -a keeps file modes so the scripts
            // stay executable.
            Run($"cp -a '{template}/.' '{root}'");
        }

        private static string LayOut()
        {
            var folder = NewFolder();
            // Climbs five folders from the test binaries to reach stubs/layout, and fails if
            // layout exits with a nonzero code.
            Assert.Equal(0, Run($"'{AppDomain.CurrentDomain.BaseDirectory}/../../../../../stubs/layout' '{folder}'").ExitCode);
            return folder;
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        /// <summary>Runs a bash command with ROOT set, and returns its exit code and output.</summary>
        private static (int ExitCode, string Output) Run(string command, string root = null)
        {
            var info = new ProcessStartInfo("bash")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["ROOT"] = root;
            var process = Process.Start(info);
            // The command goes to bash as a script on standard input, so its quotes, semicolons
            // and $ expansions need no extra escaping.
            process.StandardInput.Write(command);
            process.StandardInput.Close();
            // Reading the output to its end before waiting keeps a full pipe from stalling bash.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        private string InRoot(params string[] path)
        {
            return Path.Combine(new[] { root }.Concat(path).ToArray());
        }

        private int ServicePid()
        {
            // The lock file may be missing or empty right after Run returns, so this polls until
            // it holds text.
            Assert.True(Until(() => File.Exists(InRoot("service.lock")) && File.ReadAllText(InRoot("service.lock")).Trim() != ""));
            return int.Parse(File.ReadAllText(InRoot("service.lock")));
        }

        /// <summary>A file of /proc/pid, empty once the process is gone.</summary>
        private static string ReadProc(int pid, string file)
        {
            try
            {
                return File.ReadAllText($"/proc/{pid}/{file}");
            }
            catch (IOException)
            {
                return "";
            }
        }

        private static bool Alive(int pid)
        {
            // cmdline is empty for a zombie and absent once the process is reaped, so both cases
            // count as dead.
            return ReadProc(pid, "cmdline") != "";
        }

        /// <summary>
        /// mono-service catches SIGTERM, and so calls OnStop, only once OnStart has returned.
        /// </summary>
        private static bool Running(int pid)
        {
            var caught = ReadProc(pid, "status").Split('\n').FirstOrDefault(line => line.StartsWith("SigCgt:"));
            // SigCgt is a hex mask in which bit n-1 stands for signal n, so bit 14 is SIGTERM,
            // signal 15.
            return caught != null && (Convert.ToUInt64(caught.Substring(7).Trim(), 16) & (1UL << 14)) != 0;
        }

        private static bool Until(Func<bool> condition)
        {
            // Polls every 500 ms for up to 60 s. The final call after the loop gives the result,
            // which is false on timeout.
            var end = DateTime.Now.AddSeconds(60);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(500);
            }
            return condition();
        }

        /// <summary>Starts the service and waits until OnStart has returned.</summary>
        private void Start(string environment = "")
        {
            // The environment prefix adds more VAR=value words ahead of the ones StartCommand
            // begins with, so bash passes them to mono-service only.
            Run(environment + " " + StartCommand, root);
            var pid = ServicePid();
            // The wait ends either way, so the next assertion tells a started service apart from
            // one that died during OnStart.
            Assert.True(Until(() => !Alive(pid) || Running(pid)));
            Assert.True(Alive(pid));
        }

        /// <summary>Starts the service and waits until it has ended on an error of its start.</summary>
        private void StartFailing(string environment = "")
        {
            Run(environment + " " + StartCommand, root);
            var pid = ServicePid();
            Assert.True(Until(() => !Alive(pid)));
        }

        /// <summary>The stand-in tool of ROOT/bin, refreshed: its Result is the listing.</summary>
        private EnvironmentVariableTool Tool()
        {
            var tool = new EnvironmentVariableTool(InRoot("bin"));
            tool.Refresh();
            return tool;
        }

        private string Listing()
        {
            return Tool().Result;
        }

        private bool AllUp()
        {
            // A name counts as up with at least two rows, as in the monitor tests, but the program
            // column is not checked here.
            var rows = Listing().Split('\n').Select(row => row.Split('\t')[0]).ToList();
            return new[] { "Kloggr", "Rails 3000", "Rails 3001" }.All(name => rows.Count(row => row == name) >= 2);
        }

        private bool LauncherRuns()
        {
            return new ElysiumTransServerServiceRb(pidMonitor).Exists();
        }

        private bool Mapped()
        {
            // Any entry under ROOT/drives means a drive is mounted, since DriveMountSetting makes
            // a folder there for each drive.
            return Directory.GetFileSystemEntries(InRoot("drives")).Any();
        }

        private string Events()
        {
            return string.Concat(Directory.GetFiles(InRoot("eventlog"), "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        private void WriteBatch(string name, string body)
        {
            // Replaces a .bat in ROOT/bin with a shell script that first moves into its own
            // folder, so relative paths such as ../config resolve.
            File.WriteAllText(InRoot("bin", name), "#!/bin/sh\ncd \"$(dirname \"$0\")\"\n" + body + "\n");
        }

        public void Dispose()
        {
            // Kills the service if a test left it running, then every process the listing still
            // shows. The zeros do not matter, because killing reads only each row's pid.
            if (File.Exists(InRoot("service.lock")) && Alive(ServicePid()))
            {
                Process.GetProcessById(ServicePid()).Kill();
            }
            new EnvironmentVariableProcessMonitor(Tool(), 0, 0, pidMonitor).KillAllProcesses();
            Directory.Delete(root, true);
        }

        [Fact]
        public void InstallAndUninstallRunProjectInstaller()
        {
            var install = Run(InstallCommand, root);
            Assert.Equal(0, install.ExitCode);
            Assert.Contains("OnAfterInstall", install.Output);
            // The same command with /u uninstalls. Each direction must reach the installer's
            // after-hook, which shows in the output.
            var uninstall = Run(InstallCommand.Replace("installutil.exe", "installutil.exe /u"), root);
            Assert.Equal(0, uninstall.ExitCode);
            Assert.Contains("OnAfterUninstall", uninstall.Output);
        }

        [Fact]
        public void StartRunsKloggrAndEveryRailsMemberAndMapsTheDrive()
        {
            Start();

            Assert.True(AllUp());
            Assert.True(Mapped());
            Run(StopCommand, root);
        }

        [Fact]
        public void StopEndsEverythingAndUnmapsTheDrive()
        {
            Start();

            Run(StopCommand, root);

            Assert.Equal("", Listing());
            Assert.False(LauncherRuns());
            Assert.False(Mapped());
            // 819 is the error-level id of the EventLogger built here, and its absence means the
            // stop logged no entry with it.
            Assert.DoesNotContain("InstanceID: 819", Events());
        }

        [Fact]
        public void StopKillsWhatTheStopBatchLeavesAndStillUnmaps()
        {
            // A stop batch that does nothing, together with a zero wait, leaves the service to
            // kill the processes itself.
            WriteBatch("stop-transserver.bat", "true");
            Start("ELY_ATS_SERVICE_STOP_WAITING_TIMEOUT=0");

            Run(StopCommand, root);

            Assert.Equal("", Listing());
            Assert.False(LauncherRuns());
            Assert.False(Mapped());
            Assert.Contains("timeout to finish", Events());
        }

        [Fact]
        public void StartEndsWhenTheDriveSettingsAreInsufficient()
        {
            var ini = InRoot("config", "k2server.ini");
            // Blanking the drive letter makes the drive setting unmountable, so the start fails
            // before anything is launched.
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("SharedFolderDriveLetter=Z:", "SharedFolderDriveLetter="));

            StartFailing();

            Assert.Contains("InstanceID: 819", Events());
            Assert.Contains("Shared drive settings are not sufficient", Events());
            Assert.Equal("", Listing());
        }

        [Fact]
        public void StartTimesOutOnALeftoverUnlessForcibly()
        {
            // The key Kloggr makes this process count as a TransServer process left over from
            // before the start.
            var info = new ProcessStartInfo(InRoot("bin", "ruby.exe"), "infinity") { UseShellExecute = false };
            info.EnvironmentVariables["ELY_ATS_PROCESS_UNIQUE_KEY"] = "Kloggr";
            var leftover = Process.Start(info);

            StartFailing("ELY_ATS_SERVICE_REMAIN_PROCESS_TIMEOUT=0");
            Assert.Contains("timeout to check remaining TransServer processes before start", Events());
            Assert.False(LauncherRuns());

            // mono-service leaves its lock file behind when the service exits on an error.
            File.Delete(InRoot("service.lock"));
            Start("ELY_ATS_START_FORCIBLY=1 ELY_ATS_SERVICE_REMAIN_PROCESS_TIMEOUT=0");
            Assert.True(AllUp());
            leftover.Kill();
            leftover.WaitForExit();
            Run(StopCommand, root);
        }

        [Fact]
        public void StartKillsEverythingWhenRailsDoesNotComeUp()
        {
            // The batch sets BalancerMemberNum to 0 just before launching the script, so Kloggr
            // comes up and Rails does not.
            WriteBatch("start-transserver.bat",
                       "sed -i 's/^BalancerMemberNum=.*/BalancerMemberNum=0/' ../config/k2server.ini\n" +
                       "./ruby ElysiumTransServerService.rb start");

            // A start timeout of 1 makes the service give up on Rails quickly and kill everything
            // it started.
            StartFailing("ELY_ATS_SERVICE_START_PROCESS_TIMEOUT=1");

            var events = Events();
            Assert.Contains("could not launch", events);
            Assert.Contains("Rails", events);
            Assert.DoesNotContain("Kloggr", events);
            Assert.Contains("finish killing process", events);
            Assert.Equal("", Listing());
            Assert.False(LauncherRuns());
        }
    }
}
