using Europos.Commons.ServiceContainer;
using System; 
using log4net;
using Galromex.Integration.Renrorix.Properties; 

namespace Galromex.Integration.Renrorix
{
    /// <summary>
    /// Factory-klasa koja enkapsulira kreiranje instance export servisa
    /// </summary>
    public class RenrorixExportServiceFactory : IServiceFactory
    {
        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// Kreira servis koji je zadat prosledjenim parametrima
        public IService Create(IServiceInfo serviceInfo)
        { 
            Konfiguracija.Server = Settings.Default.Server;
            Konfiguracija.Instance = Settings.Default.Instance; 
            Konfiguracija.Database = Settings.Default.Database;
            Konfiguracija.Username = Settings.Default.UserName;
            Konfiguracija.Password = Settings.Default.Password;
            Konfiguracija.SifraPreduzeca = Settings.Default.SifraPreduzeca;
            Konfiguracija.Jezik_Id = Settings.Default.Jezik_Id;

            if (!String.IsNullOrEmpty(Konfiguracija.Instance))
            {
                Konfiguracija.Instance = Konfiguracija.Instance.Trim();
            }

            if (serviceInfo != null)
            {
                Logger.Info(String.Format("Execution:{0} FactoryType:{1} Name:{2} Period:{3} Type:{4}", serviceInfo.Execution, serviceInfo.FactoryType, serviceInfo.Name, serviceInfo.Period, serviceInfo.Type));
            }

            if (serviceInfo == null)
            {
                return new RenrorixExportService();
            }
            if (serviceInfo.Name == "RenrorixExporter")
            {
                return new RenrorixExportService();
            }
            else if (serviceInfo.Name == "RenrorixReexporter")
            {
                return new RenrorixReexportService();
            }
            else
            {
                throw new NotSupportedException();
            }
        }
    }
}
