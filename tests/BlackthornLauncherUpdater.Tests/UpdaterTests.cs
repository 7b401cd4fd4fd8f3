using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class UpdaterTests
{
    [Theory]
    [InlineData("")]
    [InlineData("game")]
    public void MovesStagedUpdateIntoWorkingOrNamedFolder(string folder)
    {
        string install = NewFolder(), work = NewFolder();
        // With folder "" Path.Combine returns work itself, so the empty case expects files in the
        // working folder and the "game" case expects them in work/game, which is also passed as
        // the updater's argument.
        string target = Path.Combine(work, folder);
        Directory.CreateDirectory(Path.Combine(install, "update", "sub"));
        Directory.CreateDirectory(Path.Combine(install, folder));
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(install, "update", "a.txt"), "new a");
        File.WriteAllText(Path.Combine(install, "update", "sub", "a.txt"), "new sub a");
        // An older a.txt already sits in the target so the test shows that staged files overwrite
        // existing ones.
        File.WriteAllText(Path.Combine(target, "a.txt"), "old a");

        var (code, output) = RunUpdater(install, work, null, folder == "" ? [] : [folder]);

        Assert.Equal(0, code);
        Assert.Contains("Files moved and update directory cleared.", output);
        Assert.Equal("new a", File.ReadAllText(Path.Combine(target, "a.txt")));
        Assert.Equal("new sub a", File.ReadAllText(Path.Combine(target, "sub", "a.txt")));
        Assert.False(Directory.Exists(Path.Combine(install, "update")));
        // The log is expected beside the install folder's copy of the named folder, not in the
        // working folder; for "" that is the install folder itself.
        Assert.True(File.Exists(Path.Combine(install, folder, "debug_log.txt")));
    }

    [Fact]
    public void WaitsUntilTheLauncherHasExited()
    {
        string install = NewFolder(), work = NewFolder();
        Directory.CreateDirectory(Path.Combine(install, "update"));
        File.WriteAllText(Path.Combine(install, "update", "a.txt"), "new a");
        string launcher = Path.Combine(NewFolder(), "BlackthornLauncher");
        // Copying /bin/sleep under the launcher's name gives a process named BlackthornLauncher
        // that lives for one second, which needs a Unix host.
        File.Copy("/bin/sleep", launcher);
        using Process running = Process.Start(launcher, "1");

        var (_, output) = RunUpdater(install, work, null);

        Assert.Contains("BlackthornLauncher.exe is still running.", output);
        // The updater must have waited for that process, so it has exited before the staged file
        // is checked.
        Assert.True(running.HasExited);
        Assert.Equal("new a", File.ReadAllText(Path.Combine(work, "a.txt")));
    }

    [Theory]
    [InlineData("api/launcher", "Launcher update completed successfully.")]
    [InlineData("api/missing", "Error fetching launcher info: NotFound")]
    public void InstallsLauncherFromServerWhenNoUpdateIsStaged(string path, string expected)
    {
        string install = NewFolder(), work = NewFolder(), served = NewFolder();
        Directory.CreateDirectory(Path.Combine(served, "data"));
        File.WriteAllText(Path.Combine(served, "BlackthornLauncher.exe"), "launcher");
        File.WriteAllText(Path.Combine(served, "data", "game.pak"), "pak");
        File.WriteAllText(Path.Combine(served, "BlackthornLauncherUpdater.exe"), "updater");
        using Process server = StartServer(served, out string prefix);

        var (code, output) = RunUpdater(install, work, prefix + path);
        server.Kill();

        bool installed = path == "api/launcher";
        string launcher = Path.Combine(work, "BlackthornLauncher.exe"), pak = Path.Combine(work, "data", "game.pak");
        Assert.Equal(0, code);
        Assert.Contains(expected, output);
        Assert.Equal(installed, File.Exists(launcher) && File.ReadAllText(launcher) == "launcher");
        Assert.Equal(installed, File.Exists(pak) && File.ReadAllText(pak) == "pak");
        // The served zip includes an updater exe, yet it must not land in the working folder, and
        // the downloaded zip must not remain.
        Assert.False(File.Exists(Path.Combine(work, "BlackthornLauncherUpdater.exe")));
        Assert.False(File.Exists(Path.Combine(work, "downloaded.zip")));
    }

    // Runs the built updater as its users do: from a fresh install folder, in the given working folder.
    static (int, string) RunUpdater(string install, string work, string? launcherUri, params string[] args)
    {
        // These four files let dotnet run the updater dll from the install folder, which keeps its
        // base directory apart from the working folder.
        foreach (string name in new[] { "BlackthornLauncherUpdater.dll", "BlackthornLauncherUpdater.runtimeconfig.json", "BlackthornLauncherUpdater.deps.json", "Newtonsoft.Json.dll" })
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(install, name));
        }
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(install, "BlackthornLauncherUpdater.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["LAUNCHER_URI"] = launcherUri;
        using Process process = Process.Start(start)!;
        // Stdout is read to the end before WaitForExit so a full pipe cannot block the child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    // Starts the stand-in launcher server on a free loopback port, serving the given folder.
    static Process StartServer(string folder, out string prefix)
    {
        // Port 0 lets the system pick a free loopback port, which is released again before the
        // server binds it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LauncherServer.dll"));
        start.ArgumentList.Add(folder);
        start.ArgumentList.Add(prefix);
        Process server = Process.Start(start)!;
        // The server prints its first line only after listener.Start, so reading it means requests
        // can follow.
        server.StandardOutput.ReadLine();
        return server;
    }

    static string NewFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }
}
