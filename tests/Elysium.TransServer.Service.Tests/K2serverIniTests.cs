/*
 * Checks that K2serverIni reads the k2server.ini in a given folder. It reads the balancer port and
 * member count from K2dashboard and the drive letter and UNC path from Service. The credentials
 * are stored as hex of machine-scope protected bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Elysium.TransServer.Service.Tests
{
    public class K2serverIniTests
    {
        private static string Protect(string plain)
        {
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.LocalMachine);
            // This is lowercase hex with two digits per byte, the form the ini holds.
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        [Fact]
        public void ReadsPortsDriveSettingsAndDecryptsCredentials()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "k2server.ini"),
                "[K2dashboard]\nBalancerMemberStartPort=3000\nBalancerMemberNum=3\n" +
                "[Service]\nSharedFolderDriveLetter=Z:\nSharedFolderUncPath=\\\\server\\share\n" +
                $"UserName={Protect("tanaka")}\nUserPassword=\n");

            var ini = new K2serverIni(dir);

            Assert.Equal(3000, ini.BalancerMemberStartPort);
            Assert.Equal(3, ini.BalancerMemberNum);
            Assert.Equal("Z:", ini.SharedFolderDriveLetter);
            Assert.Equal("\\\\server\\share", ini.SharedFolderUncPath);
            Assert.Equal("tanaka", ini.UserName);
            // An empty UserPassword reads as null, while the protected user name comes back as
            // plain text.
            Assert.Null(ini.UserPassword);
            Directory.Delete(dir, true);
        }
    }
}
