// Stand-in for the LORRERA backend (not available here): the HTTP side. POST /api and /hml/api take the
// app's form body `transacao=<url-escaped JSON of JSONServices.Request>` and answer the
// {success, error, data, apiStatus} envelope; POST /ticket and /hml/ticket take TicketRequest's JSON;
// GET /files/... serves the images the store keeps. Tests start it in-process with LorreraServer.StartAsync.
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace LorreraBackendStub;

public static class LorreraServer
{
    /// <summary>Builds (does not start) the server on 127.0.0.1:port (0 = any free port).</summary>
    public static WebApplication Build(int port, string seedPath = null)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory, Args = [] });
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 256L * 1024 * 1024); // photos and video parts come base64 in the form
        var backend = new Backend(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        builder.Services.AddSingleton(backend);
        var app = builder.Build();

        app.MapPost("/api", ctx => Api(backend, ctx, false));
        app.MapPost("/hml/api", ctx => Api(backend, ctx, true));
        app.MapPost("/ticket", ctx => Ticket(backend, ctx, false));
        app.MapPost("/hml/ticket", ctx => Ticket(backend, ctx, true));
        app.MapGet("/files/{**path}", (string path) =>
            backend.File(path) is { } f ? Results.Bytes(f.Bytes, f.ContentType) : Results.NotFound());
        app.MapGet("/", () => "LORRERA backend stand-in: POST /api, /hml/api (transacao=<json>), /ticket, /hml/ticket; GET /files/...");
        return app;
    }

    /// <summary>Builds and starts the server; returns it with its base address (e.g. "http://127.0.0.1:41234/").</summary>
    public static async Task<(WebApplication App, string BaseUrl)> StartAsync(int port = 0, string seedPath = null)
    {
        var app = Build(port, seedPath);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault()
                      ?? $"http://127.0.0.1:{port}";
        return (app, address.TrimEnd('/') + "/");
    }

    /// <summary>The store behind a built server (e.g. to read the SMS token a test needs).</summary>
    public static Backend GetBackend(this WebApplication app) => app.Services.GetRequiredService<Backend>();

    static async Task Api(Backend backend, HttpContext ctx, bool hml)
    {
        string body;
        using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8)) body = await reader.ReadToEndAsync();
        var request = ParseTransacao(body);
        var call = Backend.CallName(request?["COD_TRANSACAO"]);
        var tag = hml ? "[hml/api]" : "[api]";
        if (request == null || call == null)
        {
            Log($"{tag} ? -> 400 (no transacao JSON in the body)");
            await Write(ctx, 400, Backend.Envelope(false, "Requisição inválida: campo transacao ausente ou mal formado", null));
            return;
        }
        var auth = ctx.Request.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : null;
        if (call != "LOGIN_API" && !backend.IsValidToken(token))
        {
            Log($"{tag} {call} -> 401 ({(token == null ? "no bearer token" : "unknown or expired token")})");
            await Write(ctx, 401, Backend.Envelope(false, "Token inválido ou expirado", null));
            return;
        }
        var result = backend.Handle(call, request, $"{ctx.Request.Scheme}://{ctx.Request.Host}");
        Log($"{tag} {call} -> {(result.Ok ? "ok" : "FAIL: " + result.Error)}{(string.IsNullOrEmpty(result.Note) ? "" : " (" + result.Note + ")")}");
        await Write(ctx, 200, Backend.Envelope(result.Ok, result.Error, result.Data));
    }

    static async Task Ticket(Backend backend, HttpContext ctx, bool hml)
    {
        JsonObject request = null;
        try { request = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject; } catch (Exception) { }
        var (reply, note) = request == null
            ? (new JsonObject { ["success"] = false, ["error"] = "JSON inválido" }, "invalid JSON")
            : backend.Ticket(request);
        Log($"{(hml ? "[hml/ticket]" : "[ticket]")} {note}");
        await Write(ctx, 200, reply.ToJsonString(Backend.JsonOptions));
    }

    /// <summary>
    /// The app escapes the body with Uri.EscapeUriString, which leaves '+' and '&amp;' as they are, so the
    /// body is not parsed as a form: everything after "transacao=" is unescaped with %XX only.
    /// </summary>
    static JsonObject ParseTransacao(string body)
    {
        if (string.IsNullOrEmpty(body)) return null;
        var text = body.StartsWith("transacao=") ? body["transacao=".Length..] : body;
        foreach (var candidate in new Func<string>[] { () => Uri.UnescapeDataString(text), () => System.Net.WebUtility.UrlDecode(text) })
        {
            try { if (JsonNode.Parse(candidate()) is JsonObject o) return o; } catch (Exception) { }
        }
        return null;
    }

    static Task Write(HttpContext ctx, int status, string json)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        return ctx.Response.WriteAsync(json);
    }

    static void Log(string line) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");
}
