/*
 * Keeps the application's configuration as one plain object stored as JSON in Settings.json next
 * to the executable. The constructor and the property initializers supply the defaults: product
 * folders under Program Files, FrontRest enabled, database and server values. Load starts from
 * those defaults and replaces the whole object with the deserialized file when it reads cleanly.
 * Save writes the current object back over the file. When the content is malformed, Load logs the
 * error and copies the file aside; any other read error is swallowed, and the defaults are
 * returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace IxviRo
{
    public class Settings
    {
        /// <summary>
        /// On a 64-bit OS this returns the 32-bit "Program Files (x86)" folder, otherwise the plain
        /// Program Files folder; the three product folders below are built under it.
        /// </summary>
        private string GetProgramFilesFolder()
        {
            if (Environment.Is64BitOperatingSystem)
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            }
            else
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
        }

        public Settings()
        {
            EftPosSettings = new List<EftPosSettings>();

            var ProgramFiles = GetProgramFilesFolder();

            FrontRestFolder = ProgramFiles + @"\ICG\FrontRest";
            FrontRetailFolder = ProgramFiles + @"\ICG\FrontRetail";
            ManagerFolder = ProgramFiles + @"\ICG\ICGManager";

            // Only the FrontRest integration starts enabled; the other two must be switched on in
            // the saved file.
            FrontRestEnabled = true;
            FrontRetailEnabled = false;
            ManagerEnabled = false;

            // PaymentIDKeyword is not set here, so it defaults to false.
            UsernameKeyword = true;
            ApplicationKeyword = false;
        }

        public string FrontRestFolder { get; set; }

        public bool FrontRestEnabled { get; set; }

        public string FrontRetailFolder { get; set; }

        public bool FrontRetailEnabled { get; set; }

        public string ManagerFolder { get; set; }

        public bool ManagerEnabled { get; set; }

        public bool UsernameKeyword { get; set; }

        public string CAJA { get; set; }

        public bool ApplicationKeyword { get; set; }

        public bool PaymentIDKeyword { get; set; }

        public List<EftPosSettings> EftPosSettings { get; set; }

        public bool ConnectWithHotelTrade { get; set; }

        public bool IsDemo { get; set; }

        public bool IsTcpServerEnabled { get; set; }

        public string DbServer { get; set; }

        public int HotelPaymentID { get; set; } = 11;

        public string HotelOutputFilename { get; set; } = "REQUEST.XML";

        public string DecimalSeperator { get; set; } = ".";

        public int ServerPort { get; set; } = 9000;

        public bool ShowProgressBar { get; set; } = true;

        public int CancelButtonVisibleDelay { get; set; } = 20;

        public string DbName { get; set; } = "DBFREST";

        public string DbUsername { get; set; } = "sa";

        public string DbPassword { get; set; } = "masterkey";

        public Provider Provider { get; set; }

        public string ParochosUsername { get; set; }

        public string ParochosPassword { get; set; }

        public string ParochosSubscriptionKey { get; set; }

        public bool ParochosAutoTransmit { get; set; } = true;

        public bool ParochosDryRun { get; set; }

        public int ParochosIntervalMinutes { get; set; } = 5;

        public int ParochosGraceMinutes { get; set; } = 10;

        public DateTime? ParochosStartDate { get; set; }

        /// <summary>Where the updater reads its manifest; empty keeps AppUpdater.ManifestUrl.</summary>
        public string UpdateManifestUrl { get; set; }

        /// <summary>
        /// Returns null when no start date is set, converts a value whose Kind is Utc to local
        /// time, and returns Local or Unspecified values unchanged; for example, 08:00 UTC with a
        /// local offset of +02:00 gives 10:00.
        /// </summary>
        public DateTime? ParochosStartDateLocal()
        {
            if (!ParochosStartDate.HasValue)
            {
                return null;
            }

            DateTime value = ParochosStartDate.Value;
            return value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
        }

        /// <summary>
        /// False, and the error logged, when the file could not be written.
        /// </summary>
        public bool Save()
        {
            try
            {
                JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                string jsonData = jsonSerializer.Serialize(this);
                // Every public property is serialized, and the file is overwritten as a whole
                // rather than merged.
                File.WriteAllText(Application.StartupPath + @"\Settings.json", jsonData);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        public static Settings Load()
        {
            // These defaults are what callers get when the file is missing or unreadable.
            var settings = new Settings();

            try
            {
                JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                string jsonData = File.ReadAllText(Application.StartupPath + @"\Settings.json");
                // A successful read replaces the default object entirely with the deserialized
                // one.
                settings = jsonSerializer.Deserialize<Settings>(jsonData);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                // A file that is not valid settings is kept as Settings.json.bad, so that the next
                // save of the defaults does not leave the configuration lost.
                Logger.Error(ex);
                // A failed backup copy is ignored, so Load still returns the defaults.
                try
                {
                    File.Copy(Application.StartupPath + @"\Settings.json", Application.StartupPath + @"\Settings.json.bad", true);
                }
                catch
                {
                }
            }
            catch
            {
            }

            return settings;
        }
    }
}
