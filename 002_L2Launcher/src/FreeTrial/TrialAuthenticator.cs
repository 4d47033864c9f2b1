/*
 * Checks the trial license before the launcher works. When no server URL is stored it asks for
 * one, then sends it to the licensing endpoint and accepts only an "OK" reply. Both windows call
 * it first and shut the application down when it returns false.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Threading.Tasks;

namespace L2_Launcher.FreeTrial
{
    public static class TrialAuthenticator
    {
        public static async Task<bool> ValidateAsync()
        {
            try
            {
                string targetUrl = Config.BaseUrl;

                if (string.IsNullOrEmpty(targetUrl))
                {
                    var window = new TrialWindow();
                    bool? result = window.ShowDialog();

                    // A cancelled or closed dialog returns false without contacting the licensing
                    // server.
                    if (result == true)
                    {
                        targetUrl = window.UrlIngresada;
                        if (!targetUrl.EndsWith("/")) targetUrl += "/";
                        // The URL is saved before validation; a rejected reply deletes the file
                        // again.
                        Config.BaseUrl = targetUrl;
                    }
                    else
                    {
                        return false;
                    }
                }

                using (WebClient wc = new WebClient())
                {
                    // Construimos la URL completa de validación
                    string url = Config.ApiValidationUrl + "?domain=" + targetUrl;

                    string resp = await wc.DownloadStringTaskAsync(url);
                    resp = resp.Trim();

                    // The trimmed reply must equal "OK" exactly, case included.
                    if (resp != "OK")
                    {
                        MessageBox.Show("Trial expirado o dominio no válido.");
                        // Removing the file makes the next start ask for the URL again.
                        if (File.Exists(Config.LocalConfigPath))
                            File.Delete(Config.LocalConfigPath);
                        return false;
                    }

                    return true;
                }
            }
            catch
            {
                // Any exception from the dialog, the download or the file calls ends here and
                // counts as a failed validation.
                MessageBox.Show("Error de conexión con el servidor de licencias.");
                return false;
            }
        }
    }
}
