/*
 * STAND-IN for the update feed server, which cannot be had: a small HTTP file server on 127.0.0.1
 * that serves one folder (the feed's manifest.json and the files it names) to UpdateChecker. Not
 * part of the program. The tests link this file and start it on a free loopback port; Program.cs
 * beside it runs it from the command line.
 */
using System.Net;
using System.Net.Sockets;

namespace Dalvidex.Stubs;

/// <summary>Serves the files of <c>folder</c> at <see cref="Address"/> until disposed.</summary>
public sealed class LocalUpdateFeed : IDisposable
{
    private readonly string _root;
    private readonly HttpListener _listener = new();

    /// <summary>Port 0 picks a free loopback port.</summary>
    public LocalUpdateFeed(string folder, int port = 0)
    {
        _root = Path.GetFullPath(folder);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        Address = new Uri($"http://{IPAddress.Loopback}:{port}/");
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _ = ServeAsync();
    }

    /// <summary>The feed's root; the manifest is at <c>Address + "manifest.json"</c>.</summary>
    public Uri Address { get; }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            using HttpListenerResponse response = context.Response;
            string path = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'))));
            if (!path.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
            {
                response.StatusCode = 404;
                continue;
            }

            byte[] body = await File.ReadAllBytesAsync(path);
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body);
        }
    }
}
