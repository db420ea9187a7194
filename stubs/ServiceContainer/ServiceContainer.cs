// Stand-in for the service container's contract (Europos.Commons.ServiceContainer): the types the plug-in and the host use.
using System;

namespace Europos.Commons.ServiceContainer
{
    public interface IService
    {
        void Initialize(IServiceManager manager);
        void Start();
        void Stop();
    }

    public interface IPeriodicService : IService
    {
        void Repeat();
    }

    public interface IServiceInfo
    {
        string Execution { get; }
        string FactoryType { get; }
        string Name { get; }
        TimeSpan Period { get; }
        string Type { get; }
    }

    /// <summary>What the container knows of a configured service.</summary>
    public class ServiceInfo : IServiceInfo
    {
        public string Execution { get; set; }
        public string FactoryType { get; set; }
        public string Name { get; set; }
        public TimeSpan Period { get; set; }
        public string Type { get; set; }
    }

    public interface IServiceFactory
    {
        IService Create(IServiceInfo serviceInfo);
    }

    public interface IServiceManager
    {
    }

    public abstract class AbstractService : IService
    {
        public IServiceManager Manager { get; set; }

        public abstract void Initialize(IServiceManager manager);
        public abstract void Start();
        public abstract void Stop();
    }

    public class ServiceRepeatingException : Exception
    {
        public ServiceRepeatingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
