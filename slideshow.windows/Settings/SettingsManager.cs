/*
 * Keeps the app settings as one JSON file under the user's roaming application-data folder and
 * defines the download, cache and slide directories. Every getter reads and deserializes the whole
 * file again, and every setter reads it, changes one field and writes the whole object back, so no
 * settings are held in memory. InitializeSettings creates the directories and a default file, and
 * it has to run before any settings are written or cache files are saved.
 */
using System;
using System.IO;
using System.Text.Json;
using slideshow.dto;

namespace slideshow.windows.Settings
{
    public class SettingsManager
    {
        public static readonly string BasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Neoslides");
        public static readonly string SettingsFile = Path.Combine(BasePath, "settings.json");
        public static readonly string DownloadDirectory = Path.Combine(BasePath, "download");
        /// <summary>
        /// Cache and slide folders are resolved against the working directory when the type
        /// initializes, so starting the process elsewhere points them at different folders.
        /// </summary>
        public static readonly string CacheDirectory = Path.Combine(Environment.CurrentDirectory, "Cache");
        public static readonly string SlidesDirectory = Path.Combine(Environment.CurrentDirectory, "Slides");

        public static void InitializeSettings()
        {
            Directory.CreateDirectory(BasePath);
            Directory.CreateDirectory(CacheDirectory);
            Directory.CreateDirectory(DownloadDirectory);
            Directory.CreateDirectory(SlidesDirectory);

            // Writes the defaults only when no file exists, so an existing file is never
            // overwritten here.
            if (!File.Exists(SettingsFile))
            {
                WriteSettings(GetSettings());
            }
        }


        public static void SetCustomerGuid(string customerGuid)
        {
            var settings = GetSettings();
            settings.CustomerGuid = customerGuid;
   
            WriteSettings(settings);
        }

        public static string GetCustomerGuid()
        {
            return GetSettings().CustomerGuid;
        }

        public static double GetZoomFactor()
        {
            return GetSettings().ZoomFactor;
        }

        public static string GetBaseUrl()
        {
            return GetSettings().BaseUrl;
        }

        public static void SetLastCheck(DateTimeOffset lastCheck)
        {
            var settings = GetSettings();
            settings.LastCheck = lastCheck;
    
            WriteSettings(settings);
        }

        public static DateTimeOffset GetLastCheck()
        {
            return GetSettings().LastCheck;
        }

        /// <summary>
        /// A missing file or JSON that deserializes to null yields default settings; malformed JSON
        /// throws.
        /// </summary>
        static SlideshowSettings GetSettings()
        {
            if (File.Exists(SettingsFile))
            {
                var json = File.ReadAllText(SettingsFile);
                return JsonSerializer.Deserialize<SlideshowSettings>(json) ?? new SlideshowSettings();
            }
            else
            {
                return new SlideshowSettings();
            }
        }

        /// <summary>
        /// Replaces the whole file and relies on BasePath already existing.
        /// </summary>
        static void WriteSettings(SlideshowSettings settings)
        {
            var strSettings = JsonSerializer.Serialize(settings);

            if (!string.IsNullOrWhiteSpace(strSettings))
            {
                File.WriteAllText(SettingsFile, strSettings);
            }
        }

        
    }
}
