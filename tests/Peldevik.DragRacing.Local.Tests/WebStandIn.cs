using System.Diagnostics;
using System.Net.Sockets;

namespace Peldevik.DragRacing.Local.Tests;

/// <summary>
/// Runs stubs/web_standin.py on the port of the tests' settings, with its manifest file in a
/// temporary folder.
/// </summary>
internal sealed class WebStandIn : IDisposable
{
    public const int Port = 18765;
    private readonly Process _process;

    public WebStandIn()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "web_standin.py"))) root = Path.GetDirectoryName(root)!;
        ManifestPath = Path.Combine(Path.GetTempPath(), "drag-tests", Guid.NewGuid().ToString("N") + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(ManifestPath)!);
        _process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root, "stubs", "web_standin.py")}\" --port {Port} --manifest \"{ManifestPath}\"") { UseShellExecute = false })!;
        var end = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            // Retries every 100 ms; after 10 seconds the SocketException is no longer caught and
            // leaves the constructor.
            try { using var probe = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (DateTime.UtcNow < end) { Thread.Sleep(100); }
        }
    }

    public string ManifestPath { get; }

    public string Get(string path)
    {
        using var http = new System.Net.Http.HttpClient();
        return http.GetStringAsync($"http://127.0.0.1:{Port}/{path}").GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        // Waits for the process to end before its handle is released.
        _process.WaitForExit();
        _process.Dispose();
    }
}
