// Shared by the HTTP stand-ins under stubs/ (linked into each of their projects): the listener loop and the JSON answer.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

internal static class StubHttp
{
    /// <summary>Starts the listener and hands each request to <paramref name="handle"/> on its own task until the listener stops.</summary>
    public static void Serve(HttpListener listener, Func<HttpListenerContext, Task> handle)
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => handle(ctx));
            }
        });
    }

    /// <summary>Answers with the status and the JSON body (an empty body when null), then closes the response.</summary>
    public static async Task WriteJsonAsync(HttpListenerContext ctx, JsonNode? body, int status = 200)
    {
        ctx.Response.StatusCode = status;
        var bytes = body is null ? [] : Encoding.UTF8.GetBytes(body.ToJsonString());
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }
}
