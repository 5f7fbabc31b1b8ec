/*
 * Exposes the assembly title as the service name. Static initializers run in textual order, so
 * assembly is set before serviceName reads it. A missing title attribute makes the type fail to
 * initialize.
 */
using System.Reflection;

namespace Elysium.TransServer.Service
{
    public class Version
    {
        public Version()
        {
        }

        static Assembly assembly = Assembly.GetExecutingAssembly();
        public static readonly string serviceName =
            ((AssemblyTitleAttribute)System.Attribute.GetCustomAttribute(assembly,
                                                                 typeof(AssemblyTitleAttribute)))
                                                                 .Title;
    }
}
