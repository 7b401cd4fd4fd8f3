// Stand-in for BlackthornLauncher's web server, which is outside this project.
// It answers GET <prefix>api/launcher with the launcher manifest {version, url, notes},
// GET <prefix>launcher.zip with a zip of <folder> made at that request, and anything else with 404.
// Start: dotnet run --project stubs/LauncherServer -- <folder> [prefix] [version]
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;

string folder = args[0];
string prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:5080/";
int version = args.Length > 2 ? int.Parse(args[2]) : 1;
string root = new Uri(prefix).AbsolutePath;

HttpListener listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine("Listening on " + prefix);

while (true)
{
    HttpListenerContext context = listener.GetContext();
    string path = context.Request.HttpMethod == "GET" ? context.Request.Url!.AbsolutePath : "";
    byte[] body;
    if (path == root + "api/launcher")
    {
        body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { version, url = prefix + "launcher.zip", notes = "Launcher version " + version }));
    }
    else if (path == root + "launcher.zip")
    {
        using MemoryStream zip = new MemoryStream();
        ZipFile.CreateFromDirectory(folder, zip);
        body = zip.ToArray();
    }
    else
    {
        context.Response.StatusCode = 404;
        body = Array.Empty<byte>();
    }
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}
