using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace JalteRo.Tests;

/// <summary>
/// Runs stubs/Services (built beside the tests, same configuration) on a free 127.0.0.1 port: started once a test
/// run, when a test first asks for <see cref="Url"/>, and killed when the test process exits.
/// </summary>
public static class LocalServices
{
    private static readonly Lazy<string> Started = new(Start);

    public static string Url => Started.Value;

    private static string Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var url = $"http://127.0.0.1:{port}";

        // <root>/tests/JalteRo.Tests/bin/<configuration>/<framework>/
        var bin = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "JalteRo.slnx"))) root = root.Parent!;
        var dll = Path.Combine(root.FullName, "stubs", "Services", "bin", bin.Parent!.Name, "net10.0", "Services.dll");
        var process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { dll, port.ToString() },
            UseShellExecute = false,
        })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            process.Kill();
            process.Dispose();
        };

        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            try { http.GetStringAsync(url).GetAwaiter().GetResult(); return url; }
            catch (HttpRequestException) when (i < 150) { Thread.Sleep(100); }
        }
    }
}
