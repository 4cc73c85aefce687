using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace LanneVio.ViewerHost;

/// <summary>
/// Serves the viewer folder and one-time in-memory payloads on http://127.0.0.1:{free port}/.
/// A request for a file in the folder gets the file; any other path is a payload name, handed out
/// once to the holder of its token (query parameter "t").
/// </summary>
public sealed class ViewerServer
{
    /// <summary>
    /// A document served once, to a request that carries its token.
    /// </summary>
    public sealed record InMemoryPayload(byte[] Content, string Token);

    private HttpListener? _listener;
    private Uri? _baseUri;
    private string _rootDirectory = string.Empty;
    private ViewerPayloadStore _store = new(new Dictionary<string, InMemoryPayload>());

    /// <summary>
    /// Starts the listener on first use; later calls keep it and replace the folder and payloads.
    /// Returns the base address, ending in a slash.
    /// </summary>
    public Task<Uri> StartAsync(string rootDirectory, IDictionary<string, InMemoryPayload>? payloads = null)
    {
        _rootDirectory = Path.GetFullPath(rootDirectory);
        _store = new ViewerPayloadStore(payloads ?? new Dictionary<string, InMemoryPayload>());
        if (_listener == null)
        {
            // HttpListener on Mono refuses port 0, so a free port is taken from a TcpListener first.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            _baseUri = new Uri($"http://127.0.0.1:{port}/");
            var listener = new HttpListener();
            listener.Prefixes.Add(_baseUri.ToString());
            listener.Start();
            _listener = listener;
            _ = Task.Run(() => ListenAsync(listener));
        }

        return Task.FromResult(_baseUri!);
    }

    public Task StopAsync()
    {
        var listener = _listener;
        _listener = null;
        listener?.Close();
        return Task.CompletedTask;
    }

    private async Task ListenAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                continue;
            }

            try
            {
                Respond(context);
            }
            catch (Exception)
            {
                // A client that went away mid-reply ends only its own request.
            }
        }
    }

    private void Respond(HttpListenerContext context)
    {
        using var response = context.Response;
        var name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'));
        var filePath = Path.GetFullPath(Path.Combine(_rootDirectory, name));

        byte[]? content = null;
        if (name.Length > 0
            && filePath.StartsWith(_rootDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && File.Exists(filePath))
        {
            content = File.ReadAllBytes(filePath);
            response.ContentType = GetContentType(filePath);
        }
        else
        {
            var (statusCode, payload) = _store.Consume(name, context.Request.QueryString["t"]);
            response.StatusCode = statusCode;
            if (payload != null)
            {
                content = payload.Content;
                response.ContentType = "application/json; charset=utf-8";
            }
        }

        response.Headers["Cache-Control"] = "no-store";
        if (content != null)
        {
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
        }
    }

    private static string GetContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        _ => "application/octet-stream"
    };
}
