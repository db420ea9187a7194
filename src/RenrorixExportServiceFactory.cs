/*
 * Builds the export or re-export service that the host requests by name. Before choosing, every
 * call copies the connection and company settings into the static Konfiguracija class, trims
 * Instance and logs the request. Because this copy happens before the name is checked, even a
 * rejected request overwrites the shared configuration.
 */
using Europos.Commons.ServiceContainer;
using log4net;
using System;
using System.Reflection;

using Galromex.Integration.Renrorix.Properties;

namespace Galromex.Integration.Renrorix
{
    public class RenrorixExportServiceFactory : IServiceFactory
    {
        static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public IService Create(IServiceInfo serviceInfo)
        {
            #region  Inicijalizacija konfiguracionih parametara

            // Iz Settings file-a uzema vrednosti i smesta ih u Konfiguraciju
            Konfiguracija.Server = Settings.Default.Server;
            Konfiguracija.Instance = Settings.Default.Instance;
            Konfiguracija.Database = Settings.Default.Database;
            Konfiguracija.Username = Settings.Default.UserName;
            Konfiguracija.Password = Settings.Default.Password;
            Konfiguracija.SifraPreduzeca = Settings.Default.SifraPreduzeca;
            Konfiguracija.Jezik_Id = Settings.Default.Jezik_Id;

            // Instance mora da se pročisti, inače preuzme prazne space na kraju
            if (!string.IsNullOrEmpty(Konfiguracija.Instance))
            {
                // A null or empty Instance skips the trim, and the log line below reports both
                // cases, so a blank value can be told apart from a missing one.
                Konfiguracija.Instance = Konfiguracija.Instance.Trim();
            }

            // Testirani logovi,jer postoji problem sa Instance
            Logger.Info(string.Format("Instance:[{0}],null:{1},prazan:{2}", Konfiguracija.Instance,
                (Konfiguracija.Instance == null),
                Konfiguracija.Instance == ""
                ));
            

            #endregion

            #region logovanje konfiguracije

            if (serviceInfo != null)
            {
                Logger.Info(
                    string.Format(
                        "Execution:{0} FactoryType:{1} Name:{2} Period:{3} Type:{4}",
                        serviceInfo.Execution, serviceInfo.FactoryType, serviceInfo.Name, serviceInfo.Period,
                        serviceInfo.Type));
            }

            # endregion


            // Prazni poziv servisa
            if (serviceInfo == null)
            {
                // A null request skips the logging above but is still served, and it is treated
                // like "RenrorixExporter".
                return new RenrorixExportService();
            }

            // Prenos podataka
            if (serviceInfo.Name == "RenrorixExporter")
            {
                return new RenrorixExportService();
            }

            // Ponovno prenošenje računa sa greškama
            if (serviceInfo.Name == "RenrorixReexporter")
            {
                // Names are compared exactly and case-sensitively, so "renrorixreexporter" falls
                // through to the exception.
                return new RenrorixReexportService();
            }

            // Any other name, including an empty one, ends here with no message, so the log line
            // above is the only record of the requested name.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Process-wide settings held in static properties, so all callers share one copy and the last
    /// write wins. Create assigns only the first seven. The rest keep their type defaults (null,
    /// zero, false, DateTime.MinValue, the enum's zero value) until they are assigned.
    /// </summary>
    public static class Konfiguracija
    {
        public static string Server { get; set; }
        public static string Instance { get; set; }

        public static string Database { get; set; }

        public static string Username { get; set; }

        public static string Password { get; set; }

        public static int SifraPreduzeca { get; set; }

        public static int Jezik_Id { get; set; }

        public static string ApiUserName { get; set; }

        public static string ApiPassword { get; set; }

        public static int Timeout { get; set; }

        public static bool TestMode { get; set; }

        public static string PrimaryUrlVR { get; set; }

        public static string TokenVR { get; set; }

        public static int TimeoutVR { get; set; }

        public static VR_API.ENUM.VReceiptStorageType StorageTypeVR { get; set; }

        public static string ID_Partner { get; set; }

        public static DateTime DatumSledecegCiklusa { get; set; }

        public static string ArchivePath { get; set; }       
    }
}
