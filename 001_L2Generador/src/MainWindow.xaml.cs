/*
 * When the button is clicked, this asks for a patch title and release notes. It then zips each
 * file under the Input folder, found recursively, into its own archive under Output/<date>,
 * keeping the same subfolder layout. Next it writes a files.dat manifest of relative paths and MD5
 * hashes, and puts a new entry at the top of Output/changelog.json. The file work runs inside
 * Task.Run. Progress bars are updated through Progress callbacks, and the labels through
 * Dispatcher.Invoke.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Security.Cryptography;

namespace L2_Generador
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private async void BtnGenerar_Click(object sender, RoutedEventArgs e)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string input = Path.Combine(root, "Input");
            // The version name is the current date in year.month.day form, so every run on the
            // same day targets the same folder.
            string nombreVersion = DateTime.Now.ToString("yyyy.MM.dd");
            string outputBase = Path.Combine(root, "Output");
            string outputVersion = Path.Combine(outputBase, nombreVersion);

            var diagTitulo = new CustomInputDialog("Título del Parche", "Escribe un nombre para este update:", "Nuevo Parche") { Owner = this };
            // Cancelling either dialog returns here, before any folder is created or the button is
            // disabled.
            if (diagTitulo.ShowDialog() != true) return;

            var diagDesc = new CustomInputDialog("Notas de la Versión", "Detalla los cambios (uno por línea):", "Mantenimiento General") { Owner = this };
            if (diagDesc.ShowDialog() != true) return;

            string tituloFinal = diagTitulo.Result;
            string descOriginal = diagDesc.Result;
            string descConViñetas = FormatearLista(descOriginal);

            // The button stays disabled while a run is in progress, and the finally block turns it
            // back on on every exit path, including the early return for an empty Input folder.
            btnGenerar.IsEnabled = false;

            try
            {
                if (!Directory.Exists(input)) Directory.CreateDirectory(input);

                var allFiles = Directory.GetFiles(input, "*.*", SearchOption.AllDirectories);
                if (allFiles.Length == 0)
                {
                    new CustomInputDialog("¡VACÍO!", "La carpeta Input no tiene archivos.", "Agregue archivos y reintente.", true) { Owner = this }.ShowDialog();
                    return;
                }

                // Output from an earlier run on the same day is deleted in full, so only this
                // run's archives remain.
                if (Directory.Exists(outputVersion)) Directory.Delete(outputVersion, true);
                Directory.CreateDirectory(outputVersion);

                // These Progress objects are created on the UI thread, so their callbacks update
                // the bars there even when Report is called from the background task.
                var progressIndividual = new Progress<double>(val => pbArchivo.Value = val);
                var progressTotal = new Progress<double>(val => { pbTotal.Value = val; lblTotal.Text = $"PROGRESO: {Math.Round(val)}%"; });

                StringBuilder sbFiles = new StringBuilder();

                await Task.Run(async () =>
                {
                    for (int i = 0; i < allFiles.Length; i++)
                    {
                        string file = allFiles[i];
                        // For example, root\Input\system\a.dat becomes system\a.dat, and its
                        // archive goes to Output\<version>\system\a.dat.zip.
                        string relPath = file.Substring(input.Length).TrimStart(Path.DirectorySeparatorChar);
                        string zipDest = Path.Combine(outputVersion, relPath + ".zip");

                        // Invoke blocks until the labels are set, so the captured i still holds
                        // this iteration's value.
                        this.Dispatcher.Invoke(() => {
                            lblArchivo.Text = relPath.ToUpper();
                            lblContador.Text = $"{i + 1} / {allFiles.Length}";
                        });

                        Directory.CreateDirectory(Path.GetDirectoryName(zipDest));
                        // With 4 files, i = 2 gives a base of 50 and a weight of 25. When that
                        // file is half compressed, the total bar shows 50 + 50 * 25 / 100 = 62.5.
                        double baseProgresoTotal = ((double)i / allFiles.Length) * 100.0;
                        double pesoArchivoEnTotal = 100.0 / allFiles.Length;

                        await CompressWithProgress(file, zipDest, progressIndividual, progressTotal, baseProgresoTotal, pesoArchivoEnTotal);
                        
                        // The hash is taken from the uncompressed source file, not from the zip.
                        string hash = CalculateMD5(file);
                        // Each manifest line is path|hash, with forward slashes in the path.
                        sbFiles.AppendLine($"{relPath.Replace("\\", "/")}|{hash}");
                    }

                    // The manifest and changelog are written only after every file has been
                    // compressed. An exception partway through leaves the version folder without a
                    // files.dat.
                    File.WriteAllText(Path.Combine(outputVersion, "files.dat"), sbFiles.ToString());
                    UpdateChangelogManual(outputBase, nombreVersion, tituloFinal, descConViñetas);
                });

                new CustomInputDialog("¡ÉXITO!", "El parche ha sido generado correctamente.", $"Versión: {nombreVersion}", true) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside the background task reach this handler through the
                // await.
                new CustomInputDialog("ERROR", "Ocurrió un problema:", ex.Message, true) { Owner = this }.ShowDialog();
            }
            finally
            {
                btnGenerar.IsEnabled = true;
                lblArchivo.Text = "SISTEMA LISTO";
                pbArchivo.Value = 0;
                pbTotal.Value = 0;
            }
        }

        /// <summary>
        /// Each nonblank line is trimmed and gets a "• " prefix unless it already starts with •, -
        /// or *. For example, " fix\n- add" becomes "• fix\n- add". Whitespace-only input gives a
        /// single placeholder line, and TrimEnd drops the final line break.
        /// </summary>
        private string FormatearLista(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return "• Sin detalles.";
            var lineas = texto.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder sb = new StringBuilder();
            foreach (var l in lineas)
            {
                var limpia = l.Trim();
                if (string.IsNullOrEmpty(limpia)) continue;
                if (!limpia.StartsWith("•") && !limpia.StartsWith("-") && !limpia.StartsWith("*"))
                    sb.AppendLine($"• {limpia}");
                else sb.AppendLine(limpia);
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Each archive holds one entry, named by the file name alone. Data is copied in 64 KB
        /// chunks. Progress is reported only when the whole-number percent changes, which limits
        /// the number of UI updates.
        /// </summary>
        private async Task CompressWithProgress(string source, string dest, IProgress<double> progressInd, IProgress<double> progressTot, double baseProgreso, double pesoEnTotal)
        {
            using (FileStream fsIn = new FileStream(source, FileMode.Open, FileAccess.Read))
            using (FileStream fsOut = new FileStream(dest, FileMode.Create))
            using (ZipArchive arch = new ZipArchive(fsOut, ZipArchiveMode.Create))
            {
                var entry = arch.CreateEntry(Path.GetFileName(source));
                using (var sw = entry.Open())
                {
                    byte[] buffer = new byte[64 * 1024];
                    int read;
                    long totalRead = 0;
                    long length = fsIn.Length;
                    int lastReportedPercent = -1;

                    while ((read = await fsIn.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await sw.WriteAsync(buffer, 0, read);
                        totalRead += read;
                        
                        // A zero-length file never reports inside the loop. Its bar is filled only
                        // by the final Report(100), and the total bar is not moved for it.
                        if (length > 0)
                        {
                            double pctInd = (double)totalRead / length * 100.0;
                            if ((int)pctInd != lastReportedPercent) 
                            {
                                progressInd.Report(pctInd);
                                double pctTot = baseProgreso + (pctInd * pesoEnTotal / 100.0);
                                progressTot.Report(pctTot);
                                lastReportedPercent = (int)pctInd;
                            }
                        }
                    }
                }
            }
            // This runs after the zip has been disposed, so the bar is full only once the archive
            // is fully written.
            progressInd.Report(100);
        }

        /// <summary>
        /// The JSON is built by hand. If the existing file looks like an array, that array is kept
        /// with the new entry placed first. Any other content, or a missing file, is replaced by a
        /// one-element array.
        /// </summary>
        private void UpdateChangelogManual(string outputRoot, string version, string title, string desc)
        {
            string path = Path.Combine(outputRoot, "changelog.json");
            // Backslashes are doubled, line breaks become a literal \n, carriage returns are dropped
            // and quotes are escaped, so the title and the note each stay one JSON string.
            string Escapar(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "").Replace("\"", "\\\"");
            string descEscapada = Escapar(desc);
            string tituloEscapado = Escapar(title ?? "");
            string newEntry = $"  {{\n" +
                             $"    \"Version\": \"{version}\",\n" +
                             $"    \"Date\": \"{DateTime.Now:dd/MM/yyyy}\",\n" +
                             $"    \"Title\": \"{tituloEscapado}\",\n" +
                             $"    \"Description\": \"{descEscapada}\"\n" +
                             $"  }}";

            if (File.Exists(path))
            {
                string existingContent = File.ReadAllText(path).Trim();
                if (existingContent.StartsWith("[") && existingContent.EndsWith("]"))
                {
                    // The brackets are removed so the remaining entries can be re-joined after the
                    // new one.
                    string inner = existingContent.Substring(1, existingContent.Length - 2).Trim();
                    // A second run on the same day replaces that version's entry, as it replaces its folder.
                    inner = Regex.Replace(inner, @"\{\s*""Version"":\s*""" + Regex.Escape(version) + @"""(?:[^""{}]|""(?:[^""\\]|\\.)*"")*\}\s*,?\s*", "").Trim().TrimEnd(',');
                    // A separating comma is added only when older entries remain, so the array
                    // stays valid JSON when it holds only the new entry.
                    File.WriteAllText(path, $"[\n{newEntry}{(string.IsNullOrEmpty(inner) ? "" : ",\n" + inner)}\n]");
                    return;
                }
            }
            File.WriteAllText(path, $"[\n{newEntry}\n]");
        }

        /// <summary>
        /// Returns the MD5 as 32 lowercase hex characters, with the dashes that BitConverter
        /// inserts removed.
        /// </summary>
        private string CalculateMD5(string path)
        {
            using (var md5 = MD5.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLower();
        }
    }
}
