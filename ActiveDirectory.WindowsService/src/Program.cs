using System.ServiceProcess;

namespace ActiveDirectory.WindowsService
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            // A single service, registered under the ServiceName set in InitializeComponent.
            var servicesToRun = new ServiceBase[]
            {
                // Run the Scheduler via the service control manager
                new Scheduler()
            };
            // Blocks until the service manager stops every service in the array.
            ServiceBase.Run(servicesToRun);
        }
    }
}
