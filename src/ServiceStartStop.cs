/*
 * Reports start-pending and stop-pending states for a service to the Service Control Manager
 * through SetServiceStatus, using the handle given to the constructor. ServiceState and
 * ServiceStatus mirror the native state codes and status structure, so their values and field
 * order must match what the API expects.
 */
using System.ServiceProcess;
using System.Runtime.InteropServices;

public enum ServiceState
{
    SERVICE_STOPPED = 0x00000001,
    SERVICE_START_PENDING = 0x00000002,
    SERVICE_STOP_PENDING = 0x00000003,
    SERVICE_RUNNING = 0x00000004,
    SERVICE_CONTINUE_PENDING = 0x00000005,
    SERVICE_PAUSE_PENDING = 0x00000006,
    SERVICE_PAUSED = 0x00000007,
}

/// <summary>
/// Sequential layout keeps the fields in declared order when the struct is passed by reference to
/// the native call.
/// </summary>
[StructLayout ( LayoutKind.Sequential )]
public struct ServiceStatus
{
    public int dwServiceType;
    public ServiceState dwCurrentState;
    public int dwControlsAccepted;
    public int dwWin32ExitCode;
    public int dwServiceSpecificExitCode;
    public int dwCheckPoint;
    public int dwWaitHint;
};

namespace Elysium.EsciRemoteWindowsService
{
    /// <summary>
    /// Tells the Service Control Manager that the service is start or stop pending. The timeout is
    /// given in seconds and reported as the wait hint in milliseconds.
    /// </summary>
    public class Status
    {
        [DllImport ( "advapi32.dll", SetLastError = true )]
        private static extern bool SetServiceStatus ( System.IntPtr handle, ref ServiceStatus serviceStatus );

        private readonly System.IntPtr serviceHandle;

        public Status ( System.IntPtr serviceHandle )
        {
            this.serviceHandle = serviceHandle;
        }

        public void Starting ( int timeoutSec )
        {
            Report ( ServiceState.SERVICE_START_PENDING, timeoutSec );
        }

        public void Stopping ( int timeoutSec )
        {
            Report ( ServiceState.SERVICE_STOP_PENDING, timeoutSec );
        }

        private void Report ( ServiceState state, int timeoutSec )
        {
            // Every field other than the state and wait hint stays zero, including the checkpoint;
            // the timeout is converted from seconds to milliseconds, for example 30 becomes 30000.
            ServiceStatus serviceStatus = new ServiceStatus
            {
                dwCurrentState = state,
                dwWaitHint = timeoutSec * 1000
            };
            // The boolean result of SetServiceStatus is not read, so a failed report is not
            // signalled to the caller.
            SetServiceStatus ( serviceHandle, ref serviceStatus );
        }
    }
}
