using System;
using System.Linq;
using System.ServiceProcess;

namespace WebCompanionInstaller.Utils
{
    internal static class ServiceUtils
    {
        /// <summary>
        /// Asks the service control manager; where ServiceController is not implemented (Mono),
        /// asks sc.exe query.
        /// </summary>
        public static bool isServiceExist(string name)
        {
            try
            {
                return ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, name, StringComparison.OrdinalIgnoreCase));
            }
            catch (NotImplementedException)
            {
                return InstallUtils.RunAndWait("sc.exe", "query " + name) == 0;
            }
        }
    }
}
