// Stand-in for the service container's host: creates the factory named by FactoryType, asks it for the
// named service and runs it as the container does (Initialize, Start, Repeat once every Period, Stop).
// Usage: ServiceHost <Name> [cycles=1] [periodSeconds=5] [factoryType]
using System;
using System.Reflection;
using System.Threading;
using Europos.Commons.ServiceContainer;
using log4net;
using log4net.Config;

namespace ServiceHost
{
    public static class Program
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Program));

        public static int Main(string[] args)
        {
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: ServiceHost <Name> [cycles=1] [periodSeconds=5] [factoryType]");
                return 2;
            }
            int cycles = args.Length > 1 ? int.Parse(args[1]) : 1;
            ServiceInfo info = new ServiceInfo
            {
                Name = args[0],
                Period = TimeSpan.FromSeconds(args.Length > 2 ? double.Parse(args[2]) : 5),
                FactoryType = args.Length > 3 ? args[3] : "Galromex.Integration.Renrorix.RenrorixExportServiceFactory, Galromex.Integration.Renrorix",
                Execution = "Periodic",
            };

            IServiceFactory factory = (IServiceFactory)Activator.CreateInstance(System.Type.GetType(info.FactoryType, true));
            IService service = factory.Create(info);
            info.Type = service.GetType().FullName;
            service.Initialize(null);
            service.Start();
            for (int cycle = 1; cycle <= cycles; cycle++)
            {
                if (cycle > 1)
                {
                    Thread.Sleep(info.Period);
                }
                try
                {
                    ((IPeriodicService)service).Repeat();
                }
                catch (ServiceRepeatingException ex)
                {
                    Logger.Error("Cycle " + cycle + " failed", ex);
                }
            }
            service.Stop();
            return 0;
        }
    }
}
