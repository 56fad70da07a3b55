using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Talvovio.Tests;

/// <summary>
/// A small AI endpoint on 127.0.0.1: records each request and answers with what
/// <see cref="Answer"/> builds from it (status and body).
/// </summary>
public sealed class FakeAiServer : IDisposable
{
    private readonly HttpListener listener = new();
    public string Url { get; }
    public List<(string Path, HttpListenerRequest Request, JsonNode Body)> Requests { get; } = [];
    public Func<string, JsonNode, (int Status, byte[] Body)> Answer { get; set; } = (_, _) => (500, []);

    public FakeAiServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/v1";
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    /// <summary>Answers chat completions with the text that <paramref name="reply"/> makes from the user prompt.</summary>
    public void Chat(Func<string, string> reply) => Answer = (_, body) =>
        (200, Encoding.UTF8.GetBytes(new JsonObject
        {
            ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["content"] = reply((string)body["messages"]![1]!["content"]!) } }),
        }.ToJsonString()));

    /// <summary>The JSON data that AiAssistant puts after "Daten:" in its prompt.</summary>
    public static JsonNode Data(string prompt) => JsonNode.Parse(prompt[(prompt.IndexOf("Daten:\n", StringComparison.Ordinal) + 7)..])!;

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            using var reader = new StreamReader(context.Request.InputStream);
            var body = JsonNode.Parse(await reader.ReadToEndAsync())!;
            var path = context.Request.Url!.AbsolutePath;
            lock (Requests) Requests.Add((path, context.Request, body));
            var (status, answer) = Answer(path, body);
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(answer);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
