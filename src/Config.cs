/*
 * Supplies the service's timing settings in seconds. Three timeouts are read once from environment
 * variables, each with a fallback, and the force-start flag is read on every access. The kill and
 * polling intervals are fixed. Service passes these values to the wait loops of
 * EnvironmentVariableProcessMonitor.
 */
using System;

namespace Elysium.TransServer.Service
{
    class Config
    {
        /// <summary>
        /// Each cache field stays null until its property is first read. After that the environment
        /// is not read again, so later changes to the variables are ignored.
        /// </summary>
        int? _timeoutForRemaining;
        int? _timeoutForStarting;
        int? _timeoutForStopping;

        /// <summary>
        /// Fallback seconds, used when the matching variable is unset or is not a valid integer.
        /// </summary>
        readonly int defaultTimeoutForRemaining = 300;
        readonly int defaultTimeoutForStarting = 600;
        readonly int defaultTimeoutForStopping = 600;
        
        internal Config()
        {

        }

        internal bool StartForcibly
        {
            get
            {
                var envStartForcibly = Environment.GetEnvironmentVariable("ELY_ATS_START_FORCIBLY");
                // Only the exact string 1 enables forced start; values such as true or yes count
                // as off.
                return envStartForcibly == "1";
            }
        }

        internal int TimeoutForRemaining
        {
            get
            {
                if (!_timeoutForRemaining.HasValue)
                {
                    var envTimeoutForRemaining = Environment.GetEnvironmentVariable("ELY_ATS_SERVICE_REMAIN_PROCESS_TIMEOUT");
                    var success = int.TryParse(envTimeoutForRemaining, out int timeout);

                    // Example: an unset value or "abc" fails TryParse and gives 300, while "120"
                    // gives 120.
                    _timeoutForRemaining = success ? timeout : defaultTimeoutForRemaining;
                }

                return _timeoutForRemaining.Value;
            }
        }

        internal int TimeoutForStarting
        {
            get
            {
                if (!_timeoutForStarting.HasValue)
                {
                    var envTimeoutForStarting = Environment.GetEnvironmentVariable("ELY_ATS_SERVICE_START_PROCESS_TIMEOUT");
                    var success = int.TryParse(envTimeoutForStarting, out int timeout);

                    _timeoutForStarting = success ? timeout : defaultTimeoutForStarting;
                }

                return _timeoutForStarting.Value;
            }
        }

        internal int TimeoutForStopping
        {
            get
            {
                if (!_timeoutForStopping.HasValue)
                {
                    var envTimeoutForStopping = Environment.GetEnvironmentVariable("ELY_ATS_SERVICE_STOP_WAITING_TIMEOUT");
                    var success = int.TryParse(envTimeoutForStopping, out int timeout);

                    _timeoutForStopping = success ? timeout : defaultTimeoutForStopping;
                }

                return _timeoutForStopping.Value;
            }
        }

        /// <summary>
        /// Fixed timeout for the wait after a kill. With polls every DurationForKilling seconds,
        /// 120 seconds allows roughly five checks.
        /// </summary>
        internal int TimeoutForKilling
        {
            get
            {
                return 120;
            }
        }

        internal int DurationForKilling
        {
            get
            {
                return 30;
            }
        }

        internal int DurationForChecking
        {
            get
            {
                return 5;
            }
        }
    }
}
