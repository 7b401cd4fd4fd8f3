/*
 * Fetches a JSON launcher description from an HTTP endpoint, checks that it names a download url,
 * and passes that url to ZipHelper.DownloadAndUnzip to unpack into the current working directory.
 * UpdateLauncher reports the outcome as a bool: a non-success status, unusable JSON or any
 * exception raised inside its try block gives false. Progress goes to the console and, through
 * WriteDebug, to a text file.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace BlackthornLauncherUpdater
{
    public static class LauncherHelper
    {
        // Method to fetch launcher info and process the update
        public static async Task<bool> UpdateLauncher()
        {
            // The environment variable wins whenever it is set; only a null value falls back to
            // the built-in address, so an empty value is still used.
            string launcherUri = Environment.GetEnvironmentVariable("LAUNCHER_URI") ?? "https://launcher.example/api/launcher";

            try
            {

                WriteDebug("Fetching manifest");
                using (HttpClient client = new HttpClient())
                {
                    Console.WriteLine($"Fetching launcher info from '{launcherUri}'");
                    WriteDebug("Fetching manifest " + launcherUri);

                    HttpResponseMessage response = await client.GetAsync(launcherUri);
                    if (!response.IsSuccessStatusCode)
                    {
                        Console.WriteLine($"Error fetching launcher info: {response.StatusCode}");
                        return false;
                    }

                    string jsonContent = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"Received launcher info: {jsonContent}");
                    WriteDebug("Fetched json " + jsonContent);

                    var launcherInfo = JsonConvert.DeserializeObject<LauncherInfo>(jsonContent);
                    // A null result comes from empty or literal "null" content; a missing or empty
                    // url stops the update before anything is downloaded.
                    if (launcherInfo == null || string.IsNullOrEmpty(launcherInfo.url))
                    {
                        Console.WriteLine("Invalid launcher info received.");
                        WriteDebug("invalid launcher");
                        return false;
                    }

                    string zipUri = launcherInfo.url;

                    // Files land in the working directory, not beside the executable, so the
                    // caller's working directory decides what gets overwritten.
                    WriteDebug("Url is " + zipUri + "   directory: " + Directory.GetCurrentDirectory());
                    // Download and unzip the zip package
                    ZipHelper.DownloadAndUnzip(zipUri, Directory.GetCurrentDirectory());

                    Console.WriteLine("Url is " + zipUri);

                    Console.WriteLine("Launcher update completed successfully.");

                    WriteDebug("wooop zip complete");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
                WriteDebug("exception " + ex.Message);
                return false;
            }
        }

        private static void WriteDebug(string txt)
        {
            // The relative path puts the log in the working directory, and each entry is prefixed
            // with a newline.
            File.AppendAllText("updater_debug.txt", "\n" + txt);
        }

        /// <summary>
        /// Keys absent from the JSON leave their defaults, 0 or null.
        /// </summary>
        public class LauncherInfo
        {
            public int version { get; set; }

            public string url { get; set; }

            public string notes { get; set; }
        }
    }
}
