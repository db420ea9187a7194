/*
 * Runs the service the way the host would, against a TdsServer that serves a DataSet from a
 * temporary XML file and an ApiServer that records requests in a journal file. The constructor
 * copies the sample data, lets a test change it, and writes it with its schema. It then starts
 * both servers on system-chosen ports and rewrites the API URLs in the exe configuration. RunCycle
 * builds the service through the factory and runs one Repeat, and Saved then reads the file back
 * to see what the service wrote. The configuration file and Konfiguracija are shared by all tests,
 * so test parallelization is turned off for the assembly.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using CardApiStandIn;
using Europos.Commons.ServiceContainer;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galromex.Integration.Renrorix.Tests
{
    /// <summary>Starts the stand-ins on free loopback ports and runs a service as the host does.</summary>
    public sealed class StandIns : IDisposable
    {
        private readonly TdsServer database;

        public StandIns(Action<DataSet> change = null, bool apiRunning = true, bool readable = true)
        {
            // Each instance gets its own folder named by a new GUID, so data and journal files
            // never collide and Dispose can remove everything at once.
            Folder = Path.Combine(Path.GetTempPath(), "renrorix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            DataFile = Path.Combine(Folder, "data.xml");
            DataSet data = Sample();
            change?.Invoke(data);
            // WriteSchema keeps the column types, so the file reads back with ints, bools and
            // bytes intact.
            data.WriteXml(DataFile, XmlWriteMode.WriteSchema);
            // With readable false, the written file is overwritten with text that is not a data
            // set.
            if (!readable)
            {
                File.WriteAllText(DataFile, "not a data set");
            }
            database = new TdsServer(DataFile);
            // Port 0 lets the system choose a free port. The chosen port is kept because RunCycle
            // builds the server address from it.
            DatabasePort = database.Start(0);
            Api = new ApiServer(Path.Combine(Folder, "journal.jsonl"));
            // With apiRunning false, the ApiServer is never started and the URLs point at an
            // unused port instead.
            PointApiAt(apiRunning ? Api.Start(0) : ApiServer.FreePort());
        }

        public string Folder { get; }
        public string DataFile { get; }
        public int DatabasePort { get; }
        public ApiServer Api { get; }

        public static DataSet Sample()
        {
            DataSet data = new DataSet();
            data.ReadXml(Path.Combine(AppContext.BaseDirectory, "Galromex.sample.xml"), XmlReadMode.ReadSchema);
            return data;
        }

        public DataSet Saved()
        {
            DataSet data = new DataSet();
            data.ReadXml(DataFile, XmlReadMode.ReadSchema);
            return data;
        }

        public JsonNode Sent(string operation)
        {
            return JsonNode.Parse(Api.Received.Single(r => r.Operation == operation).Body);
        }

        /// <summary>Creates the service through the factory, points it at this database and runs one cycle.</summary>
        public void RunCycle(string serviceName)
        {
            IPeriodicService service = (IPeriodicService)new RenrorixExportServiceFactory().Create(new ServiceInfo { Name = serviceName });
            // Server is set after Create because, as the factory test shows, creating the service
            // loads Konfiguracija from the settings and would overwrite an earlier value.
            Konfiguracija.Server = "127.0.0.1," + DatabasePort;
            service.Initialize(null);
            service.Start();
            // Stop is in finally so that a Repeat that throws still shuts the service down.
            try
            {
                service.Repeat();
            }
            finally
            {
                service.Stop();
            }
        }

        private static void PointApiAt(int port)
        {
            // The exe configuration is rewritten on disk, and RefreshSection drops the cached
            // appSettings so that later reads see the new URLs.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            foreach (string key in new[] { "SuperKarticaUrl", "SuperKarticaTestUrl", "InstantPaymentUrl" })
            {
                // Each key must already exist in the configuration, since its entry is used
                // without a check. All three share the port and differ only in the path segment.
                config.AppSettings.Settings[key].Value = "http://127.0.0.1:" + port + "/" + key + "/";
            }
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }

        public void Dispose()
        {
            // The servers are stopped before the folder is deleted, since they use the files
            // inside it.
            database.Stop();
            Api.Stop();
            Directory.Delete(Folder, true);
        }
    }
}
