/*
 * Runs EnvironmentVariableTool.exe from the given directory, passing a mode and the key name as
 * arguments, and keeps its whole standard output as Result.
 */
using System.Diagnostics;
using System.IO;

namespace Elysium.TransServer.Service
{
    class EnvironmentVariableTool : IEnvironmentVariableTool
    {
        private const string fileName = "EnvironmentVariableTool.exe";
        private const string mode = "process_with_environment_variable";
        private const string environmentVariableKey = "ELY_ATS_PROCESS_UNIQUE_KEY";

        private readonly string directoryPath;
        private string ExePath { get
            {
                return Path.Combine(directoryPath, fileName);
            }
        }

        internal EnvironmentVariableTool(string directoryPath)
        {
            this.directoryPath = directoryPath;
        }

        /// <summary>
        /// Null until Refresh first completes.
        /// </summary>
        public string Result { get; private set; }

        public void Refresh()
        {
            Process process = new Process();
            process.StartInfo.FileName = ExePath;
            process.StartInfo.Arguments = $"{mode} {environmentVariableKey}";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardInput = true;
            process.Start();

            // ReadToEnd blocks until the tool closes its output, so each Refresh waits for the
            // tool to finish writing.
            Result = process.StandardOutput.ReadToEnd();
            process.Dispose();
        }
    }
}
