// Stand-in for the EldeTia licence server (not part of the tree): a tiny HTTP server on 127.0.0.1
// that refuses every request with 403, so the client's licence check can be tried up to its gate.
// It grants no licence and hands out no licence details.
using System.Net;
using System.Text;

namespace LicenseServer;

public sealed class RefusingLicenseServer : IDisposable {
    private readonly HttpListener _listener = new();

    public RefusingLicenseServer(int port) {
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
    }

    public string Url { get; }

    public void Start() {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync() {
        while (_listener.IsListening) {
            HttpListenerContext context;
            try {
                context = await _listener.GetContextAsync();
            } catch (Exception) when (!_listener.IsListening) {
                return;
            }

            var body = Encoding.UTF8.GetBytes($"License refused: {context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} - this stand-in licence server grants no licence.");
            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() {
        _listener.Close();
    }
}
