using System;
using System.IO.Compression;
using System.IO;
using System.Net;

namespace BlackthornLauncherUpdater
{
    public static class ZipHelper
    {
        /// <summary>
        /// Downloads a ZIP file from the given URL and extracts its contents to the specified path.
        /// </summary>
        /// <param name="zipUrl">The URL of the ZIP file to download.</param>
        /// <param name="extractPath">The path where the ZIP file should be extracted.</param>
        public static void DownloadAndUnzip(string zipUrl, string extractPath)
        {
            if (string.IsNullOrEmpty(zipUrl))
                throw new ArgumentException("Zip URL cannot be null or empty.", nameof(zipUrl));

            // An empty extractPath means the current directory, which needs no creation.
            if (!string.IsNullOrEmpty(extractPath))
                Directory.CreateDirectory(extractPath);

            // Define the local path for the downloaded ZIP file
            string zipFilePath = Path.Combine(extractPath, "downloaded.zip");

            // Download the ZIP file
            using (WebClient webClient = new WebClient())
            {
                Console.WriteLine($"Downloading zip file from '{zipUrl}' to '{zipFilePath}'");
                webClient.DownloadFile(new Uri(zipUrl), zipFilePath);
                Console.WriteLine("Zip file downloaded successfully.");
            }

            // Extract the ZIP file contents, excluding BlackthornLauncherUpdater.exe
            Console.WriteLine($"Extracting zip file to '{extractPath}' (excluding BlackthornLauncherUpdater.exe)");
            // The trailing separator stops a sibling folder from passing the prefix check: for
            // root "C:\app\", "C:\app2\x" fails, while "C:\app\x" passes.
            string extractRoot = Path.GetFullPath(Path.Combine(extractPath, "."));
            if (!Path.EndsInDirectorySeparator(extractRoot))
                extractRoot += Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Skip the BlackthornLauncherUpdater.exe file
                    if (entry.Name.Equals("BlackthornLauncherUpdater.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine($"Skipping file: {entry.FullName}");
                        continue;
                    }

                    // GetFullPath collapses "..", so an entry "../x" under "C:\app" resolves to
                    // "C:\x" and is rejected below.
                    string destinationPath = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));
                    string? destinationDir = Path.GetDirectoryName(destinationPath);

                    // Keep every entry inside the extraction folder
                    if (!destinationPath.StartsWith(extractRoot, StringComparison.Ordinal))
                        throw new IOException($"Zip entry '{entry.FullName}' would be extracted outside '{extractPath}'.");

                    // Ensure the destination directory exists
                    if (!string.IsNullOrEmpty(destinationDir))
                    {
                        Directory.CreateDirectory(destinationDir);
                    }


                    // Extract the file, overwriting existing files
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        entry.ExtractToFile(destinationPath, overwrite: true);
                        Console.WriteLine($"Extracted: {entry.FullName}");
                    }
                }
            }
            Console.WriteLine("Zip file extracted successfully (excluding BlackthornLauncherUpdater.exe).");

            // Clean up the downloaded ZIP file
            try
            {
                File.Delete(zipFilePath);
                Console.WriteLine("Downloaded zip file deleted.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to delete downloaded zip file: {ex.Message}");
            }
        }
    }
}
