/*
 * Runs the server as a service. On start it mounts a shared drive, launches the server through a
 * batch file and watches the child processes until all are up. On stop it runs a stop batch file,
 * waits for the processes to end and unmounts the drive. Settings come from k2server.ini and the
 * Config timeouts. Each failure is logged and ends the whole process with exit code 1, after
 * killing leftovers when processes may still be running.
 */
using Elysium.EsciRemoteWindowsService;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace Elysium.TransServer.Service
{
    public class Service : ServiceBase
    {
        private Elysium.EsciRemoteWindowsService.Status _status;
        private EventLogger _logger;
        private PidProcessMonitor _pidMonitor;
        private Config _config;

        public Service()
        {
            this.ServiceName = Version.serviceName;
        }

        /// <summary>
        /// Created lazily once and reused by OnStart and OnStop, like the other helper properties.
        /// </summary>
        private Status Status {
            get
            {
                if (_status == null)
                {
                    _status = new Status(this.ServiceHandle);
                }
                return _status;
            }
        }

        private EventLogger Logger
        {
            get
            {
                if (_logger == null)
                {
                    _logger = new EventLogger(Version.serviceName, 810, 818, 819);
                }
                return _logger;
            }
        }

        private PidProcessMonitor PidMonitor
        {
            get
            {
                if (_pidMonitor == null)
                {
                    // The monitor shares the same logger, so kills are reported through the same
                    // event source.
                    _pidMonitor = new PidProcessMonitor(Logger);
                }
                return _pidMonitor;
            }
        }

        private Config Config
        {
            get
            {
                if (_config == null)
                {
                    _config = new Config();
                }
                return _config;
            }
        }


        private readonly string productName = "Elysium 3D-SUITE TransServer Service";
        private DriveMountSetting InitDriveMountSetting(K2serverIni k2serverIni)
        {
            return new DriveMountSetting(
                k2serverIni.SharedFolderDriveLetter,
                k2serverIni.SharedFolderUncPath,
                k2serverIni.UserName,
                k2serverIni.UserPassword);
        }

        /// <summary>
        /// Each call builds a new monitor whose tool runs from the bin folder, with the balancer
        /// port and count read from the ini.
        /// </summary>
        private EnvironmentVariableProcessMonitor InitProcessMonitor(K2serverIni k2serverIni)
        {
            return new EnvironmentVariableProcessMonitor(
                            new EnvironmentVariableTool(AppPath.Bin()),
                            k2serverIni.BalancerMemberStartPort,
                            k2serverIni.BalancerMemberNum,
                            PidMonitor);
        }

        protected override void OnStart(string[] args)
        {
            // Runs before any slow step and passes the same start timeout that later bounds the
            // wait for the child processes.
            Status.Starting(Config.TimeoutForStarting);

            var k2serverIni = new K2serverIni(AppPath.Config());

            var drive = InitDriveMountSetting(k2serverIni);
            // Mountable is checked before Mount, so incomplete settings stop the start before any
            // mount attempt.
            if (!drive.Mountable())
            {
                Logger.Error($"Failed to start {productName}. Shared drive settings are not sufficient. Check k2server.ini");
                Environment.Exit(1);
            }

            var success = drive.Mount(out string message);
            if (!success)
            {
                Logger.Error("Failed to mount the specified network drive. Please ensure that the settings are appropriate.");
                Logger.Error(message);
                Environment.Exit(1);
            }
            // A successful mount may still return a message, which is logged as information.
            if (!string.IsNullOrEmpty(message))
            {
                Logger.Info(message);
            }

            var processMonitor = InitProcessMonitor(k2serverIni);

            // Unless forced start is set, waits for any processes the tool already reports, or
            // starter scripts, to end before launching.
            if (!Config.StartForcibly)
            {
                bool isClean = processMonitor.WaitUntilNoProcessesRunning(Config.TimeoutForRemaining, Config.DurationForChecking);
                if (!isClean)
                {
                    Logger.Error($"timeout to check remaining TransServer processes before start");
                    Environment.Exit(1);
                }
            }

            // The batch file and its children inherit this process-wide variable; OnStop sets it
            // back to 0.
            Environment.SetEnvironmentVariable("ELY_ATS_LAUNCHED_BY_SERVICE", "1", EnvironmentVariableTarget.Process);

            Process mainProcess = new Process();
            mainProcess.StartInfo.FileName = Path.Combine(AppPath.Bin(), "start-transserver.bat");
            mainProcess.Start();

            // Polls until every labeled process is running or the batch process exits.
            var isSuccessToRun = processMonitor.WaitUntilAllProcessesRunning(Config.TimeoutForStarting, Config.DurationForChecking, mainProcess);
            if (!isSuccessToRun)
            {
                string errorMessage = $"timeout to launch {productName}: could not launch";
                errorMessage += $" {Environment.NewLine}";
                // The error lists the labels from FailedToRunProcesses, one per line.
                errorMessage += string.Join($" {Environment.NewLine}", processMonitor.FailedToRunProcesses());
                Logger.Error(errorMessage);

                Logger.Warn($"start killing process for {productName}");
                // Kills from the last refreshed list, then waits with the kill timeout and the
                // longer kill interval.
                processMonitor.KillAllProcesses();
                var isSuccessToKillAll =  
                    processMonitor.WaitUntilNoProcessesRunning(Config.TimeoutForKilling,
                                                               Config.DurationForKilling);
                if (isSuccessToKillAll)
                {
                    Logger.Warn($"finish killing process for {productName}");
                }
                else
                {
                    Logger.Error($"remain existing process. confirm eventlog");
                }
                Environment.Exit(1);
            }

            // Reached when the wait ended because the batch process exited. This counts as a
            // failed launch even if the child processes came up.
            if (mainProcess.HasExited)
            {
                Logger.Error($"fail to launch {productName}");
                Environment.Exit(1);
            }
        }

        protected override void OnStop()
        {
            // This stop timeout is the same one used for the process wait below.
            Status.Stopping(Config.TimeoutForStopping);
            Environment.SetEnvironmentVariable("ELY_ATS_LAUNCHED_BY_SERVICE", "0", EnvironmentVariableTarget.Process);
            // The stop batch file is started without waiting; the process wait below decides
            // whether stopping succeeded.
            Process.Start(Path.Combine(AppPath.Bin(), "stop-transserver.bat"));

            var k2serverIni = new K2serverIni(AppPath.Config());

            var processMonitor = InitProcessMonitor(k2serverIni);

            // abort defers the exit until the drive has been handled, so a failed stop still tries
            // to unmount.
            bool abort = false;
            bool isSuccessToStop =
                            processMonitor.WaitUntilNoProcessesRunning(Config.TimeoutForStopping
                                                                       , Config.DurationForChecking);
            if (!isSuccessToStop)
            {
                Logger.Error($"timeout to finish {productName}");
                Logger.Warn($"start killing process for {productName}");
                processMonitor.KillAllProcesses();
                var isSuccessToKillAll =
                            processMonitor.WaitUntilNoProcessesRunning(Config.TimeoutForKilling, 
                                                                       Config.DurationForKilling);
                if (isSuccessToKillAll)
                {
                    Logger.Warn($"finish killing process for {productName}");
                }
                else
                {
                    Logger.Error($"remain existing process. confirm eventlog");
                }
                abort = true;
            }

            var drive = InitDriveMountSetting(k2serverIni);
            // Incomplete settings skip the unmount and mark the stop as failed.
            if (!drive.Mountable())
            {
                Logger.Error($"Failed to stop {productName} safely. Terminate it without unmounting the shared drive.");
                abort = true;
            }
            else
            {
                var success = drive.Unmount(out string message);
                if (!success)
                {
                    // このアプリを起動したときだけではなく、このアプリが起動していない場合にドライブがマウントされているケースがあり
                    // そのマウントを解除するときにもしここに到達した場合、警告を出して停止する
                    //
                    // DriveMountSettingの検証が行われており、マウントドライブが不正でないことは保証されているため、
                    // DriveMountSettingに関するエラーではないことは保証できる
                    Logger.Warn("Failed to unmount the specified network drive.");
                    Logger.Warn(message);
                }
                else if (!string.IsNullOrEmpty(message))
                {
                    Logger.Info(message);
                }
            }

            // Exits with code 1 only after every step above has run.
            if (abort)
            {
                Environment.Exit(1);
            }
        }
    }
}
