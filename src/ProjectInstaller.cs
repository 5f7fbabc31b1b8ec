/*
 * Registers the service for install tools through RunInstaller. Its name, display name and
 * description all come from the assembly title, so they match the ServiceName set in Service.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Elysium.TransServer.Service
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private readonly ServiceProcessInstaller serviceProcessInstaller;
        private readonly ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            // Username and Password are null, so this class fixes no account credentials.
            serviceProcessInstaller = new ServiceProcessInstaller()
            {
                Password = null,
                Username = null
            };

            // Starts automatically, delayed until after the other automatic services.
            serviceInstaller = new ServiceInstaller()
            {
                StartType = ServiceStartMode.Automatic,
                DelayedAutoStart = true,
                Description = Version.serviceName,
                DisplayName = Version.serviceName,
                ServiceName = Version.serviceName
            };

            Installers.AddRange(new Installer[] { serviceProcessInstaller, serviceInstaller });
        }
    }
}
