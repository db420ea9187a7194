using System;
using System.Xml.Serialization;
using log4net;

namespace Galromex.Integration.Renrorix
{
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
