/*
 * Runs UpdateManager end to end against an in-process HTTP server that serves files from a
 * dictionary keyed by URL path. The first test reads the changelog, builds a download queue from
 * each version's files.dat, downloads one zipped file, unzips it and checks its MD5. The second
 * covers a malformed files.dat line, a missing files.dat and a missing local file. Servir repoints
 * the static Config.BaseUrl at the server, so it must run before UpdateManager requests anything,
 * and disposing its listener at the end of the using stops serving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace L2_Launcher.Tests
{
    // Config.BaseUrl es estático: las pruebas de esta clase corren una tras otra.
    public class UpdateManagerTests
    {
        [Fact]
        public async Task ActualizaDesdeLaSalidaDelGenerador()
        {
            // La carpeta Output tal como la escribe L2Generador
            string changelog = "[\n  {\n    \"Version\": \"2026.12.13\",\n    \"Date\": \"13/12/2026\",\n    \"Title\": \"Parche nuevo\",\n" +
                               "    \"Description\": \"• Uno\\n• Dos\"\n  },\n  {\n    \"Version\": \"2026.12.01\",\n    \"Date\": \"01/12/2026\",\n" +
                               "    \"Title\": \"Base\",\n    \"Description\": \"• Inicio\"\n  }\n]";
            // Each files.dat line is a relative path, a pipe and the expected MD5, and each file
            // is served zipped under its version folder with .zip appended; leeme.txt has no zip,
            // since only its queue entry is checked.
            var archivos = new Dictionary<string, byte[]>
            {
                ["changelog.json"] = Encoding.UTF8.GetBytes(changelog),
                ["2026.12.01/files.dat"] = Encoding.UTF8.GetBytes("system/l2.ini|900150983cd24fb0d6963f7d28e17f72\r\n"),
                ["2026.12.01/system/l2.ini.zip"] = Comprimir("l2.ini", "abc"),
                ["2026.12.13/files.dat"] = Encoding.UTF8.GetBytes("system/l2.ini|5d41402abc4b2a76b9719d911017c592\r\nleeme.txt|9e107d9d372bb6826bd81d3542a419d6\r\n"),
                ["2026.12.13/system/l2.ini.zip"] = Comprimir("l2.ini", "hello"),
            };
            using (Servir(archivos))
            {
                var manager = new UpdateManager();
                var parches = await manager.FetchChangelogAsync();
                // Entries come back in file order, newest first, with the JSON-escaped newline in
                // Description decoded.
                Assert.Equal(new[] { "2026.12.13|13/12/2026|Parche nuevo|• Uno\n• Dos", "2026.12.01|01/12/2026|Base|• Inicio" },
                             parches.Select(p => $"{p.Version}|{p.Date}|{p.Title}|{p.Description}"));

                // Reversed to oldest first, so the queue lists 2026.12.01 entries before
                // 2026.12.13 ones.
                parches.Reverse();
                var cola = await manager.BuildDownloadQueue(parches);
                string b = Config.BaseUrl;
                // system/l2.ini appears once per version, each with that version's hash and base
                // URL.
                Assert.Equal(new[]
                {
                    $"system/l2.ini|900150983cd24fb0d6963f7d28e17f72|{b}2026.12.01/",
                    $"system/l2.ini|5d41402abc4b2a76b9719d911017c592|{b}2026.12.13/",
                    $"leeme.txt|9e107d9d372bb6826bd81d3542a419d6|{b}2026.12.13/",
                }, cola.Select(t => $"{t.RelPath}|{t.Hash}|{t.UrlBase}"));

                // cola[1] is the 2026.12.13 copy of l2.ini, whose zip holds the text hello.
                var item = cola[1];
                string destino = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "-l2.ini");
                string temporal = destino + ".tmp";
                using (var wc = new WebClient())
                    await wc.DownloadFileTaskAsync(new Uri(item.UrlBase + item.RelPath + ".zip"), temporal);
                // Extracts the downloaded .tmp zip to destino and deletes the .tmp, as the next
                // two asserts check.
                await manager.UnzipAndCleanup(temporal, destino);

                Assert.Equal(item.Hash, manager.CalculateMD5(destino));
                Assert.False(File.Exists(temporal));
                File.Delete(destino);
            }
        }

        [Fact]
        public async Task ErroresDeLaColaDeDescarga()
        {
            var archivos = new Dictionary<string, byte[]>
            {
                ["v1/files.dat"] = Encoding.UTF8.GetBytes("linea sin separador\nsystem/l2.ini|abc\n"),
            };
            using (Servir(archivos))
            {
                var manager = new UpdateManager();
                var cola = await manager.BuildDownloadQueue(new List<UpdateItem> { new UpdateItem { Version = "v1" } });
                Assert.Equal("system/l2.ini", Assert.Single(cola).RelPath);

                // Sin files.dat (404) la cola falla y StartUpdate muestra el error
                await Assert.ThrowsAsync<WebException>(() =>
                    manager.BuildDownloadQueue(new List<UpdateItem> { new UpdateItem { Version = "v1" }, new UpdateItem { Version = "v2" } }));

                // Un archivo que falta da un hash vacío, así StartUpdate lo descarga
                Assert.Equal("", manager.CalculateMD5(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat")));
            }
        }

        private static byte[] Comprimir(string nombre, string contenido)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen true keeps ms usable after the archive is disposed.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                using (var w = new StreamWriter(zip.CreateEntry(nombre).Open()))
                    w.Write(contenido);
                // Read only after the archive is disposed, since the zip is fully written on
                // dispose.
                return ms.ToArray();
            }
        }

        // Servidor HTTP en 127.0.0.1 con un puerto libre; Config.BaseUrl apunta a él
        private static HttpListener Servir(Dictionary<string, byte[]> archivos)
        {
            // Port 0 lets the system pick a free port, which is then released for HttpListener.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();

            var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{puerto}/");
            http.Start();
            // The trailing slash matters because the queue's UrlBase is this value plus the
            // version and a slash.
            Config.BaseUrl = $"http://127.0.0.1:{puerto}/";
            Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    var ctx = await http.GetContextAsync();
                    byte[] cuerpo;
                    // Trimming the leading slash makes a path such as /v1/files.dat match the key
                    // v1/files.dat; any other path gets 404.
                    if (archivos.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out cuerpo))
                        ctx.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
                    else
                        ctx.Response.StatusCode = 404;
                    // Closing the response sends it to the client.
                    ctx.Response.Close();
                }
            });
            return http;
        }
    }
}
