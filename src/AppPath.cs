/*
 * Derives the service folders from the executable's base directory: a base of C:\svc\bin\ gives
 * Bin C:\svc\bin, Root C:\svc and Config C:\svc\config.
 */
using System.IO;

namespace Elysium.TransServer.Service
{
    static class AppPath
    {
        public static string Root()
        {
            return Directory.GetParent(Bin()).FullName;
        }

        public static string Bin()
        {
            return System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        }

        public static string Config()
        {
            return Path.Combine(Root(), "config");
        }
    }
}
