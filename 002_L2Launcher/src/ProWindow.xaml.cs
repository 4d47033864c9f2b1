/*
 * Runs a launcher window with the same flow as MainWindow: trial check, changelog load, then file
 * verification and download before play is allowed. It drives UpdateManager through the changelog,
 * the queue built from each version's files.dat, MD5 comparison and zip extraction. Status text
 * and both progress bars update from this class. The play button's enabled state marks when a run
 * is in progress.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using L2_Launcher.FreeTrial;

namespace L2_Launcher
{
    public partial class ProWindow : Window
    {
        private UpdateManager _manager = new UpdateManager();
        /// <summary>
        /// Set to null when the changelog cannot be fetched; StartUpdate then throws the offline
        /// message.
        /// </summary>
        private List<UpdateItem> _updates = new List<UpdateItem>();

        public ProWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The awaited calls run one after another: validation, then changelog, then update.
        /// </summary>
        protected override async void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            // Validar la licencia en el servidor
            bool licenciaValida = await L2_Launcher.FreeTrial.TrialAuthenticator.ValidateAsync();

            if (!licenciaValida)
            {
                Application.Current.Shutdown();
                return;
            }

            // Si la licencia es válida, procedemos con la lógica idéntica a la ventana Trial
            await CargarDisenoNoticias();
            await StartUpdate();
        }

        private async Task CargarDisenoNoticias()
        {
            try
            {
                // This list is bound to the history list below, so the update run reverses a copy
                // instead.
                _updates = await _manager.FetchChangelogAsync();
                UpdateHistoryList.ItemsSource = _updates;
            }
            catch { _updates = null; lblInfo.Text = this.TryFindResource("msg_Offline")?.ToString() ?? "OFFLINE"; }
        }

        /// <summary>
        /// Verifies every file named by every changelog version and replaces the ones that are
        /// missing or differ. The first error ends the run, reports it and turns play back on.
        /// </summary>
        private async Task StartUpdate()
        {
            try
            {
                // With play disabled, BtnCheck_Click does nothing, so runs cannot overlap.
                btnPlay.IsEnabled = false;
                lblInfo.Text = this.TryFindResource("msg_Searching")?.ToString() ?? "Verificando archivos...";
                // Sin changelog no hay nada que verificar: no se informa el cliente como actualizado
                if (_updates == null) throw new WebException(this.TryFindResource("msg_Offline")?.ToString() ?? "OFFLINE");

                // Trabajo pesado en segundo plano
                List<FileUpdateTask> cola = await Task.Run(async () => {
                    // Reversing the copy puts the first changelog entry's files at the end of the
                    // queue. When a file appears in two versions with different hashes, it is
                    // downloaded twice and the later queue entry's copy remains.
                    var versionesParaVerificar = new List<UpdateItem>(_updates);
                    versionesParaVerificar.Reverse();
                    return await _manager.BuildDownloadQueue(versionesParaVerificar);
                });

                // Nothing to check counts as up to date.
                if (cola == null || cola.Count == 0) { Finalizar(this.TryFindResource("msg_Ready")?.ToString() ?? "Cliente actualizado"); return; }

                for (int i = 0; i < cola.Count; i++)
                {
                    var item = cola[i];
                    // Makes the path absolute after swapping separators, so ".." is resolved
                    // before the containment check.
                    string localPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, item.RelPath.Replace("/", "\\")));
                    // A path escaping the launcher folder, such as "..\..\x", ends the run with an
                    // error.
                    if (!IsInsideBaseDirectory(localPath))
                        throw new InvalidDataException("Ruta de archivo no válida: " + item.RelPath);

                    // Actualizar conteo de archivos (Ej: 1 / 15)
                    lblTotalFiles.Text = $"({i + 1} / {cola.Count})";
                    lblInfo.Text = "Actualizando: " + Path.GetFileName(localPath);

                    // A file that exists with a matching lowercase MD5 is left alone; only the
                    // counters advance.
                    if (!File.Exists(localPath) || _manager.CalculateMD5(localPath) != item.Hash)
                    {
                        string dir = Path.GetDirectoryName(localPath);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                        using (WebClient wc = new WebClient())
                        {
                            // Evento para la barra azul (Individual)
                            wc.DownloadProgressChanged += (s, ev) => {
                                // Fresh WebClient per file, so this shows only the current
                                // download's progress.
                                pbArchivo.Value = ev.ProgressPercentage;
                                lblPorcentajeArchivo.Text = $"{ev.ProgressPercentage}%";
                            };

                            // Extraction reads this temporary zip and then removes it.
                            string tempFile = localPath + ".tmp";
                            // UrlBase ".../v5/" with RelPath "data\a.dat" gives
                            // ".../v5/data/a.dat.zip".
                            string zipUrl = item.UrlBase + item.RelPath.Replace("\\", "/") + ".zip";

                            await wc.DownloadFileTaskAsync(new Uri(zipUrl), tempFile);
                            await _manager.UnzipAndCleanup(tempFile, localPath);
                        }
                    }

                    // Actualizar barra dorada (Total)
                    double porcTotal = ((double)(i + 1) / cola.Count) * 100;
                    // For file 4 of 8 the value is 50; with 2 of 3 the label shows "66%" because
                    // the cast truncates 66.67.
                    pbTotal.Value = porcTotal;
                    lblPorcentajeTotal.Text = $"{(int)porcTotal}%";
                }

                Finalizar(this.TryFindResource("msg_Ready")?.ToString() ?? "Listo para jugar");
            }
            catch (Exception ex)
            {
                lblInfo.Text = "Error en el proceso.";
                MessageBox.Show("Error: " + ex.Message);
                // Turning play back on after a failure lets the user launch or retry.
                btnPlay.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shared end state for an empty queue and a finished loop: both bars full, play enabled.
        /// </summary>
        private void Finalizar(string msg)
        {
            lblInfo.Text = msg;
            btnPlay.IsEnabled = true;
            pbArchivo.Value = pbTotal.Value = 100;
            lblPorcentajeArchivo.Text = lblPorcentajeTotal.Text = "100%";
        }

        private static bool IsInsideBaseDirectory(string fullPath)
        {
            string baseDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            // Appending the separator means "D:\L2Old" does not pass for base "D:\L2"; matching is
            // case-insensitive.
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) baseDir += Path.DirectorySeparatorChar;
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private void BtnPlay_Click(object sender, RoutedEventArgs e)
        {
            string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Config.ExecutablePath);
            if (File.Exists(exePath))
            {
                // Working directory is the executable's folder; the launcher exits after starting
                // it.
                Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exePath) });
                Application.Current.Shutdown();
            }
            else MessageBox.Show("No se encontró system/l2.exe");
        }

        // JUGAR está desactivado mientras StartUpdate trabaja: no se lanza una segunda verificación
        private async void BtnCheck_Click(object sender, RoutedEventArgs e) { if (btnPlay.IsEnabled) await StartUpdate(); }
        private void Lang_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn?.Tag != null)
            {
                // The clicked button's Tag supplies the locale string.
                LanguageManager.SetLanguage(btn.Tag.ToString());
                ActualizarTextosEstado();
            }
        }
        private void ActualizarTextosEstado()
        {
            // Re-reads the status text in the new language, picking ready or searching from
            // whether play is enabled.
            lblInfo.Text = btnPlay.IsEnabled ? (this.TryFindResource("msg_Ready")?.ToString() ?? "LISTO") : (this.TryFindResource("msg_Searching")?.ToString() ?? "BUSCANDO...");
        }

        private void Social_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button; if (btn == null) return;
            // "f" maps to Facebook, "𝕏" to Twitter, anything else to Discord; failures to open are
            // swallowed.
            string url = btn.Content.ToString() == "f" ? Config.FacebookUrl : (btn.Content.ToString() == "𝕏" ? Config.TwitterUrl : Config.DiscordUrl);
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }
    }
}
