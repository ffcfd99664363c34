// A local stand-in of the maker's licensing and update web app, which cannot be had.
//
// It answers the JSON bodies that LicenseClient and UpdateService post to SCREENRECORDER_API_URL:
//  - verify_license and activate_license are always refused ("found": false, a "not found" message),
//    whatever the key: it holds no keys, so it can never make the app Pro;
//  - check_update answers with the version and installer file it was started with: the version, a
//    download address on itself, the file's SHA-256 and a line of notes;
//  - GET /download/<file name> serves that file, read afresh at each request.
//
// Start:  dotnet run --project stubs/ApiServer -- <port> <version> <installer file>
// then set SCREENRECORDER_API_URL to the address it prints.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace ApiServer;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _version;
    private readonly string _installer;
    private readonly string _sha256;

    /// <summary>The address to set SCREENRECORDER_API_URL to, ending in "/".</summary>
    public string Address { get; }

    private StandInServer(string address, string version, string installer)
    {
        Address = address;
        _version = version;
        _installer = installer;
        // Computed once at start, as a real release publishes its checksum once.
        _sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installer))).ToLowerInvariant();
        _listener.Prefixes.Add(address);
        _listener.Start();
        _ = ServeAsync();
    }

    /// <summary>
    /// Starts listening on loopback; port 0 takes a free one. Windows' HTTP server lets a user
    /// without admin rights listen only on "localhost", so there the address names that.
    /// </summary>
    public static StandInServer Start(int port, string version, string installerPath)
    {
        if (port == 0)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var host = OperatingSystem.IsWindows() ? "localhost" : "127.0.0.1";
        return new StandInServer($"http://{host}:{port}/", version, Path.GetFullPath(installerPath));
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { continue; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private async Task Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var fileName = Path.GetFileName(_installer);
            if (context.Request.HttpMethod == "GET" && context.Request.Url?.AbsolutePath == "/download/" + Uri.EscapeDataString(fileName))
            {
                var bytes = await File.ReadAllBytesAsync(_installer);
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = bytes.Length;
                await response.OutputStream.WriteAsync(bytes);
            }
            else if (context.Request.HttpMethod == "POST")
            {
                string action;
                using (var doc = await JsonDocument.ParseAsync(context.Request.InputStream))
                    action = doc.RootElement.TryGetProperty("action", out var a) ? a.GetString() ?? "" : "";

                var (status, body) = action switch
                {
                    "verify_license" or "activate_license" => (200, (object)new
                    {
                        success = false, valid = false, found = false,
                        message = "License key not found.",
                    }),
                    "check_update" => (200, new
                    {
                        success = true,
                        version = _version,
                        download_url = Address + "download/" + Uri.EscapeDataString(fileName),
                        sha256 = _sha256,
                        notes = $"Version {_version}: {fileName}, {new FileInfo(_installer).Length:N0} bytes, served by the local stand-in.",
                    }),
                    _ => (400, new { success = false, message = "Unknown action." }),
                };
                response.StatusCode = status;
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(body));
            }
            else
            {
                response.StatusCode = 404;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or HttpListenerException)
        {
            try { response.StatusCode = 400; } catch (InvalidOperationException) { }
        }
        finally
        {
            try { response.Close(); } catch (Exception) { }
        }
    }

    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 3 || !int.TryParse(args[0], out var port) || !File.Exists(args[2]))
        {
            Console.Error.WriteLine("Usage: dotnet run --project stubs/ApiServer -- <port> <version> <installer file>");
            return 2;
        }

        using var server = Start(port, args[1], args[2]);
        Console.WriteLine($"Licensing and update stand-in at {server.Address} offering version {args[1]} ({args[2]}).");
        Console.WriteLine($"Set SCREENRECORDER_API_URL={server.Address} for the app. Ctrl+C stops.");
        await Task.Delay(Timeout.Infinite);
        return 0;
    }
}
