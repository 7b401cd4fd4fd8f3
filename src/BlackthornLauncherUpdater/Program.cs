using BlackthornLauncherUpdater;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

class Program
{
    struct AppState
    {
        public string[] args;
    }

    static void Main(string[] args)
    {
        AppState state = new();
        state.args = args;
        WriteDebug("---", ref state);
        WriteDebug(DateTime.UtcNow.ToString(), ref state);

        UpdateFiles(ref state);

        // Exit the application
        Environment.Exit(0);
    }

    static void UpdateFiles(ref AppState state)
    {
        // Wait until the main launcher exits or its detached
        while (IsMainLauncherRunning())
        {
            Console.WriteLine("BlackthornLauncher.exe is still running. Checking again in 200ms...");
            Thread.Sleep(200);
        }

        // Define the update directory path and current directory
        string directory = Directory.GetCurrentDirectory();
        string cdir = AppContext.BaseDirectory;
        Console.WriteLine("currentDir: " + cdir);

        // The staging folder is always under the executable's folder, even when args[0] redirects
        // the target.
        string updateDirectory = Path.Combine(cdir, "update");

        Console.WriteLine("directory: " + cdir);

        // args[0] names a subfolder of the current directory to copy into; further arguments are
        // ignored.
        if (state.args.Length > 0)
        {
            directory = Path.Combine(directory, state.args[0]);
            Console.WriteLine("added");
        }

        // Check if "update" directory exists
        if (!Directory.Exists(updateDirectory))
        {
            Console.WriteLine("Update 22:12 directory does not exist. we are in " + directory);
            // Blocks until the download finishes; its true or false result is ignored.
            LauncherHelper.UpdateLauncher().Wait();
            return;
        }

        // Move files from "update" to the current directory
        foreach (var file in Directory.GetFiles(updateDirectory, "*", SearchOption.AllDirectories))
        {
            string relativePath = Path.GetRelativePath(updateDirectory, file);
            string destinationPath = Path.Combine(directory, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

            // Overwrite the existing file
            if (File.Exists(destinationPath))
            {
                // File.Move without overwrite throws when the destination exists, so the old file
                // is deleted first.
                File.Delete(destinationPath); // Delete the existing file to ensure overwrite
            }

            Console.WriteLine("from " + file + " to " + destinationPath);
            File.Move(file, destinationPath); // Move the file
        }

        // Delete the "update" directory after the move is complete
        Directory.Delete(updateDirectory, true);

        Console.WriteLine("Files moved and update directory cleared.");
    }

    static void WriteDebug(string txt, ref AppState state)
    {
        string cdir = AppContext.BaseDirectory;


        if (state.args.Length > 0)
        {
            cdir = Path.Combine(cdir, state.args[0]);

            Console.WriteLine("added " + cdir);
        }

        string path = Path.Combine(cdir, "debug_log.txt");

        Console.WriteLine("WriteDebug to: " + path);

        File.AppendAllText(path, "\n" + txt);
    }

    internal static bool IsMainLauncherRunning()
    {
        // Check if any process named same as Launcher is running
        var processes = Process.GetProcessesByName("BlackthornLauncher");
        return processes.Any();
    }
}
