/*
 * Entry point that hands a single Service1 instance to the Windows service control manager, which
 * then calls its OnStart and OnStop.
 */
using System.ServiceProcess;

namespace LicenseManagerService
{
    static class Program
    {
        /// <summary>
        /// Huvudingångspunkten för programmet.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
