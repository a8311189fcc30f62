using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace JalteRo.Tests;

/// <summary>Runs stubs/Services (built beside the tests, same configuration) on a free 127.0.0.1 port.</summary>
public sealed class LocalServices : IDisposable
{
    private readonly Process _process;

    public string Url { get; }

    public LocalServices()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";

        // <root>/tests/JalteRo.Tests/bin/<configuration>/<framework>/
        var bin = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "JalteRo.slnx"))) root = root.Parent!;
        var dll = Path.Combine(root.FullName, "stubs", "Services", "bin", bin.Parent!.Name, "net10.0", "Services.dll");
        _process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { dll, port.ToString() },
            UseShellExecute = false,
        })!;

        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            try { http.GetStringAsync(Url).GetAwaiter().GetResult(); return; }
            catch (HttpRequestException) when (i < 150) { Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
