/*
 * Exercises DriveMountSetting against a drive folder under MPR_DRIVES. Mounting creates a folder
 * named after the drive letter, and a repeated mount succeeds without doing anything. Unmounting
 * removes the folder, and settings without a letter or a path refuse to mount.
 */
using System;
using System.IO;
using Xunit;

namespace Elysium.TransServer.Service.Tests
{
    public class DriveMountSettingTests
    {
        [Fact]
        public void MountsOnceAndUnmounts()
        {
            var drives = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // Pointing MPR_DRIVES at a fresh temp folder lets the test check the mount's folder
            // without meeting another test's drive.
            Environment.SetEnvironmentVariable("MPR_DRIVES", drives);
            var drive = new DriveMountSetting("Z:", Path.GetTempPath(), null, null);

            Assert.True(drive.Mount(out string message));
            Assert.Equal("", message);
            Assert.True(Directory.Exists(Path.Combine(drives, "Z:")));
            Assert.True(drive.Mount(out message));
            Assert.Equal("Already mounted. Nothing to do.", message);

            Assert.True(drive.Unmount(out message));
            Assert.False(Directory.Exists(Path.Combine(drives, "Z:")));
            // A second unmount fails, and its message carries rc=2250.
            Assert.False(drive.Unmount(out message));
            Assert.Contains("rc=2250", message);
            Directory.Delete(drives);
        }

        [Fact]
        public void EmptyDriveLetterOrUncPathIsNotMountable()
        {
            // A blank drive letter or a null UNC path makes the setting unmountable, whatever the
            // credentials.
            foreach (var drive in new[] { new DriveMountSetting("", "\\\\server\\share", "user", "pass"),
                                          new DriveMountSetting("Z:", null, "user", "pass") })
            {
                Assert.False(drive.Mountable());
                Assert.False(drive.Mount(out string message));
                Assert.Equal("Drive Mount Setting is insufficient. Stop trying to mount.", message);
            }
        }
    }
}
