/*
 * Offers the same MD5 hashing and zip extraction helpers as UpdateManager, without network calls.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace L2_Launcher
{
    public class UpdateService
    {
        public string CalculateMD5(string path)
        {
            // Returns "" for a missing file; otherwise 32 lowercase hex digits.
            if (!File.Exists(path)) return "";
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
        }

        public async Task ExtractZip(string zipPath, string targetFile)
        {
            await Task.Run(() => {
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Each entry overwrites the single target file, so only the last entry's
                        // content remains.
                        entry.ExtractToFile(targetFile, true);
                    }
                }
                // The zip is deleted only after extraction completes; an exception earlier leaves
                // it on disk.
                File.Delete(zipPath);
            });
        }
    }
}
