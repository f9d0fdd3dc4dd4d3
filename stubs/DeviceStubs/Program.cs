// Stand-in, not the real devices: plays the Digital Barriers video encoder (127.0.0.1:8091) and the
// desk camera application (127.0.0.1:8090) for FeverDetection, from the calls that program makes.
// The encoder password is the first argument (default "password"); every nonce, session and API
// key is made here at random, and any call that does not match them gets 401.
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

string password = args.Length > 0 ? args[0] : "password";
string apiKey = RandomHex(16);
ConcurrentDictionary<string, bool> issuedNonces = new ConcurrentDictionary<string, bool>();
ConcurrentDictionary<string, bool> issuedSessions = new ConcurrentDictionary<string, bool>();

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
WebApplication app = builder.Build();
app.Urls.Add("http://127.0.0.1:8091");
app.Urls.Add("http://127.0.0.1:8090");

app.MapPost("/config/login", (JsonElement body) =>
{
    if (!body.TryGetProperty("password", out JsonElement passwordHash))
    {
        string nonce = RandomHex(16);
        issuedNonces[nonce] = true;
        return Results.Json(new { digest = "sha1", nonce = nonce });
    }
    string usedNonce = body.TryGetProperty("nonce", out JsonElement n) ? n.GetString() ?? "" : "";
    if (!issuedNonces.TryRemove(usedNonce, out _) || passwordHash.GetString() != Sha1Hex(Sha1Hex(password) + usedNonce))
    {
        Console.WriteLine("Encoder: login refused");
        return Results.StatusCode(401);
    }
    string session = RandomHex(20);
    issuedSessions[session] = true;
    Console.WriteLine("Encoder: login accepted");
    return Results.Json(new { session = session });
}).RequireHost("*:8091");

app.MapPost("/config/get_settings", (HttpRequest request) =>
{
    string session = request.Cookies["AUTH"];
    if (session == null || !issuedSessions.ContainsKey(session))
    {
        return Results.StatusCode(401);
    }
    return Results.Json(new { enable_web_api_key = true, web_api_key = apiKey });
}).RequireHost("*:8091");

app.MapPost("/config/system_event", (HttpRequest request, JsonElement body) =>
{
    if (request.Headers["APIKey"] != apiKey)
    {
        Console.WriteLine("Encoder: system event refused, wrong API key");
        return Results.StatusCode(401);
    }
    Console.WriteLine("Encoder: alarm received: " + body.GetRawText());
    return Results.Ok();
}).RequireHost("*:8091");

app.MapPost("/onvif/event_service/api/TriggerEvent", (JsonElement body) =>
{
    Console.WriteLine("Desk camera: trigger token " + body.GetProperty("token").GetString() + ", state " + body.GetProperty("state").GetBoolean());
    return Results.Ok();
}).RequireHost("*:8090");

app.MapFallback(() => Results.StatusCode(401));

Console.WriteLine("Encoder stand-in on http://127.0.0.1:8091, desk camera stand-in on http://127.0.0.1:8090");
app.Run();

static string RandomHex(int byteCount)
{
    return Convert.ToHexString(RandomNumberGenerator.GetBytes(byteCount)).ToLowerInvariant();
}

static string Sha1Hex(string text)
{
    return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
