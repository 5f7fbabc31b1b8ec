/*
 * Loads k2server.ini as UTF-8 from a directory once, at construction, and exposes its balancer and
 * shared-folder settings as typed properties. Credentials are stored as hex text of
 * DPAPI-protected bytes and are decrypted on every read.
 */
using IniParser.Model;
using IniParser;
using System.IO;
using System.Text;
using System;
using System.Security.Cryptography;
using System.Linq;

namespace Elysium.TransServer.Service
{
    class K2serverIni
    {
        private readonly IniData data;
        private const string fileName = "k2server.ini";

        public K2serverIni(string dirPath)
        {
            var parser = new FileIniDataParser();
            var iniFile = Path.Combine(dirPath, fileName);
            this.data = parser.ReadFile(iniFile, Encoding.UTF8);
        }

        public int BalancerMemberStartPort
        {
            get
            {
                return GetAsInt("K2dashboard", "BalancerMemberStartPort");
            }
        }
        public int BalancerMemberNum
        {
            get
            {
                return GetAsInt("K2dashboard", "BalancerMemberNum");
            }
        }
        public string SharedFolderDriveLetter
        {
            get
            {
                return Get("Service", "SharedFolderDriveLetter");
            }
        }
        public string SharedFolderUncPath
        {
            get
            {
                return Get("Service", "SharedFolderUncPath");
            }
        }

        public string UserName
        {
            get
            {
                return GetAsUnprotected("Service", "UserName");
            }
        }
        public string UserPassword
        {
            get
            {
                return GetAsUnprotected("Service", "UserPassword");
            }
        }

        private string Get(string section, string key)
        {
            return data[section][key];
        }

        private int GetAsInt(string section, string key)
        {
            // Throws if the value is missing or is not an integer. This surfaces when Service
            // builds the process monitor.
            return int.Parse(Get(section, key));
        }

        private string GetAsUnprotected(string section, string key)
        {

            string byteString = Get(section, key);

            // A blank value means no credential is set, so null is returned without decrypting.
            if (string.IsNullOrEmpty(byteString))
            {
                return null;
            }

            // バイナリデータ文字列 → バイナリデータ
            byte[] bytes = Enumerable.Range(0, byteString.Length / 2)
                            .Select(x => Convert.ToByte(byteString.Substring(x * 2, 2), 16))
                            .ToArray();

            // 復号
            byte[] entropy = null;
            // Every two hex characters above make one byte, so "0A1F" becomes 0x0A and 0x1F, and
            // an odd final character is dropped. Machine scope means the data must have been
            // protected on this same machine.
            DataProtectionScope scope = DataProtectionScope.LocalMachine;
            // Unprotect throws CryptographicException if the bytes were not protected this way.
            byte[] data = ProtectedData.Unprotect(
                            bytes,
                            entropy,    // DataProtector.Protect()メソッドで指定しなかったため、nullを指定
                            scope);

            // バイナリデータ → 文字列
            return Encoding.UTF8.GetString(data);
        }
    }
}
