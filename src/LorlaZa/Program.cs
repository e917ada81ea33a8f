using System.ServiceProcess;

namespace LorlaZa
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
              new LorlaZa()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
