// Stand-in for the uOPCPubSub.API server (the PubSub bridge API, another product), so that Migrate_Configuration
// has a server to call here. It serves only what Migrate_Configuration calls, with the keys UpdateJson writes.
using System.Collections.Concurrent;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration;
builder.WebHost.UseUrls($"http://localhost:{settings["WebHostingSettings:httpPort"]}", $"https://localhost:{settings["WebHostingSettings:httpsPort"]}");
var app = builder.Build();
var tokens = new ConcurrentDictionary<string, bool>();

bool Authorized(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") && tokens.ContainsKey(header["Bearer ".Length..]);

app.MapPost("/authenticate", (Authentication authentication) =>
{
    if (authentication.AuthString != settings["PubSubBridgeAPI:SecretKey"])
        return Results.Unauthorized();
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = true;
    return Results.Ok(new { jwtBearerToken = token });
});
app.MapGet("/start", (HttpRequest request) => Authorized(request) ? Results.Ok(new { status = "Started" }) : Results.Unauthorized());
app.MapPost("/commit", (HttpRequest request, Commit commit) =>
    Authorized(request) ? Results.Ok(new { status = "Committed", name = commit.Name }) : Results.Unauthorized());

app.Run();

record Authentication(string AuthString);
record Commit(string Name);
