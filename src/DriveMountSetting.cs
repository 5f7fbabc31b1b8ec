/*
 * Maps a network share to a local drive letter through the Windows networking API and removes that
 * mapping again. The constructor only stores the four settings. Mount first checks Mountable,
 * passes credentials only when both user name and password are set, and turns the API return code
 * into a success flag plus a message. Unmount cancels the connection named by the drive letter.
 * The nested class and enums mirror the native resource description that the API reads.
 */
using System.Runtime.InteropServices;

namespace Elysium.TransServer.Service
{
    internal class DriveMountSetting
    {
        private readonly string driveLetter;

        private readonly string uncPath;

        private readonly string userName;

        private readonly string plainPassword;

        // https://docs.microsoft.com/en-us/windows/desktop/api/winnetwk/nf-winnetwk-wnetaddconnection2w
        [DllImport( "mpr.dll", CharSet = CharSet.Unicode )]
        private static extern int WNetAddConnection2( NetResource netResource, string password, string username, int flags );

        [DllImport( "mpr.dll", CharSet = CharSet.Unicode )]
        private static extern int WNetCancelConnection2( string name, int flags, bool force );

        public DriveMountSetting( string driveLetter, string uncPath, string userName, string plainPassword )
        {
            this.driveLetter = driveLetter;
            this.uncPath = uncPath;
            this.userName = userName;
            this.plainPassword = plainPassword;
        }

        public bool Mountable()
        {
            // Only the drive letter and share path are required; user name and password are
            // optional, and when either is empty Mount connects without explicit credentials.
            return ( !string.IsNullOrEmpty( driveLetter ) && !string.IsNullOrEmpty( uncPath ) );
        }

        public bool Mount( out string message )
        {
            if ( !Mountable() )
            {
                message = "Drive Mount Setting is insufficient. Stop trying to mount.";
                return false;
            }

            int rc;

            // Credentials are sent only as a pair, so a user name with an empty password is
            // treated the same as no credentials at all.
            if ( MountUserConfigured )
            {
                rc = WNetAddConnection2( NetworkResource, plainPassword, userName, 0 );
            }
            else
            {
                // With null user name and password, the API connects using the credentials of the
                // calling process.
                rc = WNetAddConnection2( NetworkResource, null, null, 0 );
            }

            // Besides a clean success, an already assigned drive letter and an already remembered
            // device both return true, so calling Mount again on a mapped drive does not count as
            // a failure.
            switch ( (ErrorCode)rc )
            {
                case ErrorCode.ERROR_ALREADY_ASSIGNED:
                    message = "Already mounted. Nothing to do.";
                    return true;
                case ErrorCode.ERROR_DEVICE_ALREADY_REMEMBERED:
                    message = "Attempted reassignment of remembered drive.";
                    return true;
                case ErrorCode.NO_ERROR:
                    message = "";
                    return true;
                default:
                    // The message carries the share path, drive letter and user name for diagnosis
                    // but leaves the password out.
                    message = $@"WNetAddConnection2() failed by rc={rc}
                        UncPath: {uncPath}
                        DriveLetter: {driveLetter}
                        UserName: {userName}
                        ";
                    return false;
            }
        }

        public bool Unmount( out string message )
        {
            // Unmount does not check Mountable; the force flag asks Windows to drop the connection
            // even when files on it are open, and only a zero return code counts as success.
            int rc = WNetCancelConnection2( driveLetter, 0, true );

            if ( rc == (int)ErrorCode.NO_ERROR )
            {
                message = "";
                return true;
            }
            else
            {
                message = $@"WNetCancelConnection2() failed by rc={rc}
                        UncPath: {uncPath}
                        Letter: {driveLetter}
                        UserName: {userName}
                        ";
                return false;
            }
        }

        private bool MountUserConfigured
        {
            get
            {
                return ( !string.IsNullOrEmpty( userName ) && !string.IsNullOrEmpty( plainPassword ) );
            }
        }

        private NetResource NetworkResource
        {
            get
            {
                // A new instance is built on every access; only the share path and drive letter
                // come from the settings, and Usage, Comment and Provider keep their defaults.
                return new NetResource
                {
                    Scope = 0,
                    ResourceType = ResourceType.Any,
                    DisplayType = ResourceDisplaytype.Share,
                    RemoteName = uncPath,
                    LocalName = driveLetter
                };
            }
        }

        /// <summary>
        /// Sequential layout with Unicode strings makes the fields marshal in declared order as
        /// wide strings, so this order must match the native structure and must not be rearranged.
        /// </summary>
        [StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
        public class NetResource
        {
            public ResourceScope Scope;
            public ResourceType ResourceType;
            public ResourceDisplaytype DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        public enum ResourceScope
        {
            Connected = 1,
            GlobalNetwork,
            Remembered,
            Recent,
            Context
        };

        public enum ResourceType
        {
            Any = 0,
            Disk = 1,
            Print = 2,
            Reserved = 8,
        }

        public enum ResourceDisplaytype
        {
            Generic = 0x0,
            Domain = 0x01,
            Server = 0x02,
            Share = 0x03,
            File = 0x04,
            Group = 0x05,
            Network = 0x06,
            Root = 0x07,
            Shareadmin = 0x08,
            Directory = 0x09,
            Tree = 0x0a,
            Ndscontainer = 0x0b
        }

        /// <summary>
        /// Only the codes that Mount treats specially are listed; any other return value falls to
        /// the failure branch and is shown as a raw number.
        /// </summary>
        public enum ErrorCode
        {
            NO_ERROR = 0,
            ERROR_ALREADY_ASSIGNED = 85,
            ERROR_DEVICE_ALREADY_REMEMBERED = 1202,
        }
    }
}
