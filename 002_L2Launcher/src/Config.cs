/*
 * Holds the launcher's fixed settings and the patch server base URL. The URL is kept in a local
 * text file and cached in a static field: reading BaseUrl loads the file on first use, and setting
 * it rewrites the file, so the URL survives restarts.
 */
using System;
using System.IO;
using System.Linq;

namespace L2_Launcher
{
    public static class Config
    {
        public const bool IsDebug = false;

        public const string ApiValidationUrl = "https://licensing.example/trial/validate.php";

        public const string LocalConfigPath = "server_url_free_trial.txt";
        /// <summary>
        /// Cache for BaseUrl; while it is empty, every read of BaseUrl checks the file again.
        /// </summary>
        private static string _dynamicUrl = "";

        public static string BaseUrl
        {
            get {
                // If the file is missing, or holds only comment and blank lines, the getter
                // returns an empty string.
                if (string.IsNullOrEmpty(_dynamicUrl)) LoadUrlFromTxt();
                return _dynamicUrl;
            }
            set { SaveUrlToTxt(value); }
        }

        public const string ExecutablePath = "system/l2.exe";
        public const string FacebookUrl = "https://facebook.com/TuPagina";
        public const string DiscordUrl = "https://discord.gg/TuInvitacion";
        public const string TwitterUrl = "https://twitter.com/TuCuenta";

        private static void LoadUrlFromTxt()
        {
            if (File.Exists(LocalConfigPath))
            {
                string line = File.ReadAllLines(LocalConfigPath)
                                  .FirstOrDefault(l => !l.StartsWith("#") && !string.IsNullOrWhiteSpace(l));
                _dynamicUrl = line?.Trim() ?? "";
            }
        }

        private static void SaveUrlToTxt(string url)
        {
            _dynamicUrl = url;
            // Overwrites the whole file; the URL is written untrimmed, and the loader trims it on
            // read.
            string content = "# ESTE ARCHIVO PERTENECE A LA VERSION FREE TRIAL\r\n" +
                             "# LA VERSION PRO NO UTILIZA ESTE ARCHIVO\r\n" + url;
            File.WriteAllText(LocalConfigPath, content);
        }
    }
}
