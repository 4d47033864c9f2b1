/*
 * Talks to the patch server under Config.BaseUrl. It reads changelog.json into UpdateItem records
 * and each version's files.dat into files to check, hashes local files with MD5, and unpacks
 * downloaded zips. The windows call FetchChangelogAsync first, pass its versions to
 * BuildDownloadQueue, then call CalculateMD5 and UnzipAndCleanup for each queued file.
 */
using System;
using System.IO;
using System.Net;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace L2_Launcher
{
    public class UpdateManager
    {
        public async Task<List<UpdateItem>> FetchChangelogAsync()
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = System.Text.Encoding.UTF8;
                // BaseUrl must end with "/", since "changelog.json" is appended directly.
                string json = await wc.DownloadStringTaskAsync(Config.BaseUrl + "changelog.json");

                var updates = new List<UpdateItem>();
                // Buscamos Version, Date, Title y Description
                var matches = Regex.Matches(json, "\"Version\":\\s*\"(?<v>.*?)\"|\"Date\":\\s*\"(?<d>.*?)\"|\"Title\":\\s*\"(?<t>(?:[^\"\\\\]|\\\\.)*)\"|\"Description\":\\s*\"(?<desc>(?:[^\"\\\\]|\\\\.)*)\"");

                // The JSON is scanned with a regex, not parsed. Each "Version" match starts a new
                // item, and the Date, Title and Description matches after it fill that item, so
                // Version must come first in each object and keys before the first Version are
                // dropped. Version and Date stop at the first quote; Title and Description allow
                // escaped quotes.
                UpdateItem current = null;
                foreach (Match m in matches)
                {
                    if (m.Groups["v"].Success)
                    {
                        current = new UpdateItem { Version = m.Groups["v"].Value };
                        updates.Add(current);
                    }
                    else if (current != null)
                    {
                        if (m.Groups["d"].Success) current.Date = m.Groups["d"].Value;
                        if (m.Groups["t"].Success) current.Title = Desescapar(m.Groups["t"].Value);
                        if (m.Groups["desc"].Success) current.Description = Desescapar(m.Groups["desc"].Value);
                    }
                }
                return updates;
            }
        }

        // Solo las secuencias de escape de JSON; una barra invertida suelta queda como está
        private static string Desescapar(string s) => Regex.Replace(s, "\\\\(?:u[0-9a-fA-F]{4}|[\\\\\"/bfnrt])", m => Regex.Unescape(m.Value));

        /// <summary>
        /// Downloads "&lt;BaseUrl&gt;&lt;Version&gt;/files.dat" for each version in the given
        /// order, one after another on a single WebClient. A failed download throws, and no queue
        /// is returned.
        /// </summary>
        public async Task<List<FileUpdateTask>> BuildDownloadQueue(List<UpdateItem> parches)
        {
            var queue = new List<FileUpdateTask>();
            using (WebClient wc = new WebClient())
            {
                foreach (var p in parches)
                {
                    string folderUrl = Config.BaseUrl + p.Version + "/";
                    string datContent = await wc.DownloadStringTaskAsync(folderUrl + "files.dat");
                    // Splitting on both CR and LF and dropping empties accepts either line ending.
                    string[] lines = datContent.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in lines)
                    {
                        string[] data = line.Split('|');
                        // Each line is "path|hash"; lines with fewer than two fields are skipped
                        // and fields after the second are ignored. A file listed by several
                        // versions is queued once per version.
                        if (data.Length >= 2)
                            queue.Add(new FileUpdateTask { RelPath = data[0].Trim(), Hash = data[1].Trim(), UrlBase = folderUrl });
                    }
                }
            }
            return queue;
        }

        public string CalculateMD5(string path)
        {
            // A missing file gives "", which matches only an empty expected hash.
            if (!File.Exists(path)) return "";
            // The result is 32 lowercase hex digits without dashes.
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
        }

        public async Task UnzipAndCleanup(string zipPath, string targetFile)
        {
            // Runs on a worker thread so extraction does not block the window.
            await Task.Run(() => {
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Every entry is written to the same target, so with several entries the
                        // last one is what remains.
                        entry.ExtractToFile(targetFile, true);
                    }
                }
                // Reached only when extraction succeeds, so a failure leaves the ".tmp" file in
                // place.
                if (File.Exists(zipPath)) File.Delete(zipPath);
            });
        }
    }
}
