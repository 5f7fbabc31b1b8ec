/*
 * Kills a process by its id and records any failure in the event log instead of letting the
 * exception escape. Win32 and invalid-operation exceptions are logged as warnings, and any other
 * exception is logged as an error.
 */
using Elysium.EsciRemoteWindowsService;
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Elysium.TransServer.Service
{
    public class PidProcessMonitor
    {
        private readonly EventLogger logger;

        public PidProcessMonitor( EventLogger logger )
        {
            this.logger = logger;
        }

        public void KillSafelyWithEventLogging( int pid )
        {
            try
            {
                // An id with no running process makes GetProcessById throw ArgumentException,
                // which ends in the general catch and is logged as an error.
                Process process = Process.GetProcessById( pid );
                process.Kill();
            }
            catch ( Win32Exception e )
            {
                logger.Warn( $"failed to kill process: { e.Message }" );
            }
            catch ( InvalidOperationException e )
            {
                logger.Warn( $"failed to kill process: { e.Message }" );
            }
            catch ( Exception e )
            {
                logger.Error( $"failed to kill process: { e.Message }" );
            }
        }
    }
}
