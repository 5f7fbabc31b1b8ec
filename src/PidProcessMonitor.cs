using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Elysium.TransServer.Service
{
    static class PidProcessMonitor
    {
        /// <summary>
        /// Never throws: every failure is logged instead.
        /// </summary>
        public static void KillSafelyWithEventLogging( int pid )
        {
            try
            {
                Process process = Process.GetProcessById( pid );
                process.Kill();
            }
            catch ( Win32Exception e )
            {
                TransServerEventLogger.Warn( $"failed to kill process: { e.Message }" );
            }
            catch ( InvalidOperationException e )
            {
                TransServerEventLogger.Warn( $"failed to kill process: { e.Message }" );
            }
            catch ( Exception e )
            {
                TransServerEventLogger.Error( $"failed to kill process: { e.Message }" );
            }
        }
    }
}
