/*
 * Checks how Config reads its settings from environment variables. The three timeouts keep their
 * defaults unless set to a number and are fixed once Config is built. The start flag is read again
 * on each access.
 */
using System;
using Xunit;

namespace Elysium.TransServer.Service.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void TimeoutFallsBackToItsDefaultUnlessANumberIsSetAndIsReadOnce()
        {
            Environment.SetEnvironmentVariable("ELY_ATS_SERVICE_REMAIN_PROCESS_TIMEOUT", null);
            // A value that is not a number, such as "soon", falls back to its default just as an
            // unset one does, so this timeout reads 600.
            Environment.SetEnvironmentVariable("ELY_ATS_SERVICE_START_PROCESS_TIMEOUT", "soon");
            Environment.SetEnvironmentVariable("ELY_ATS_SERVICE_STOP_WAITING_TIMEOUT", "42");
            var config = new Config();

            Assert.Equal(300, config.TimeoutForRemaining);
            Assert.Equal(600, config.TimeoutForStarting);
            Assert.Equal(42, config.TimeoutForStopping);

            Environment.SetEnvironmentVariable("ELY_ATS_SERVICE_STOP_WAITING_TIMEOUT", "7");
            // Changing the variable after construction leaves the value at 42, which shows the
            // timeouts are read once.
            Assert.Equal(42, config.TimeoutForStopping);
            // Clearing the variables leaves later tests on the defaults.
            Environment.SetEnvironmentVariable("ELY_ATS_SERVICE_STOP_WAITING_TIMEOUT", null);
            Environment.SetEnvironmentVariable("ELY_ATS_SERVICE_START_PROCESS_TIMEOUT", null);
        }

        [Fact]
        public void StartForciblyOnlyForOne()
        {
            // Config is built before the flag changes, so each assertion shows that StartForcibly
            // reads the variable anew. Only the exact text "1" counts; " 1" with a space and
            // "true" do not.
            var config = new Config();
            foreach (var value in new[] { null, "0", "true", " 1" })
            {
                Environment.SetEnvironmentVariable("ELY_ATS_START_FORCIBLY", value);
                Assert.False(config.StartForcibly);
            }
            Environment.SetEnvironmentVariable("ELY_ATS_START_FORCIBLY", "1");
            Assert.True(config.StartForcibly);
            Environment.SetEnvironmentVariable("ELY_ATS_START_FORCIBLY", null);
        }
    }
}
