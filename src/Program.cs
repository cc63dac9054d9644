/*
 * Entry point that hands one Worker to the Windows service controller.
 */
using System.ServiceProcess;

namespace FenleLio.Connector.SSO.Plugin
{
    abstract class Program
    {
        internal static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new Worker() });
        }
    }
}
