/*
 * The entry point hands a single Service instance to the service control manager through
 * ServiceBase.Run.
 */
using System.ServiceProcess;

namespace Elysium.TransServer.Service
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[]
            {
                new Service()
            });
        }
    }
}
