// Stand-in for community-hub.example, the community hub the launcher talks to: sign-in and overview
// (/api/v1/launcher/overview), /health, the website and the launcher's update source and downloads.
// Kestrel on 127.0.0.1:443 with the certificate that setup.sh issues from its test CA. Accounts,
// servers and points come from hub-data.json; tokens are random and one session per account is
// kept (a new sign-in ends the older one); the leaderboard is computed from the points.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

// Built into stubs/.generated/CommunityHub, so stubs/ is two folders up.
string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
string installer = Path.Combine(stubs, ".generated", "Installer", "ForeverCommunitySetup.exe");
JsonNode data = JsonNode.Parse(File.ReadAllText(Path.Combine(stubs, "CommunityHub", "hub-data.json")));
List<JsonNode> accounts = data["accounts"].AsArray().ToList();
double Points(JsonNode a) => (double)a["online_points"] + (double)a["solo_points"];
List<JsonNode> board = accounts.OrderByDescending(Points).ToList();
var sessions = new ConcurrentDictionary<string, string>(); // login → token

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(X509Certificate2.CreateFromPemFile(
    Path.Combine(stubs, ".generated", "hub", "hub.crt"), Path.Combine(stubs, ".generated", "hub", "hub.key")))));
var app = builder.Build();

IResult Overview(JsonNode a, string token)
{
    var profile = (JsonObject)a.DeepClone();
    profile.Remove("password");
    profile["points"] = Points(a);
    profile["rank"] = board.IndexOf(a) + 1;
    return Results.Json(new
    {
        session = token, profile, servers = data["servers"],
        leaderboard = board.Select((b, i) => new { rank = i + 1, login = (string)b["login"], nickname = (string)b["nickname"], points = Points(b) })
    });
}

const string overview = "/api/v1/launcher/overview";
app.MapPost(overview, (SignIn s) =>
{
    JsonNode a = accounts.FirstOrDefault(a => (string)a["login"] == s.Login && (string)a["password"] == s.Password);
    if (a == null) return Results.Unauthorized();
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    sessions[s.Login] = token;
    return Overview(a, token);
});
app.MapGet(overview, (HttpRequest request) =>
{
    var session = sessions.FirstOrDefault(p => request.Headers.Authorization == "Bearer " + p.Value);
    return session.Key == null ? Results.Unauthorized() : Overview(accounts.First(a => (string)a["login"] == session.Key), session.Value);
});
app.MapGet("/health", () => Results.Json(new { portal = true }));
app.MapGet("/", () => Results.Content("<!doctype html><title>Forever Community Hub</title><h1>Forever Community Hub</h1><p>Community servers, profiles and the launcher.</p>", "text/html"));
app.MapGet("/api/v1/launcher/update", () =>
{
    if (!File.Exists(installer)) return Results.NotFound();
    byte[] bytes = File.ReadAllBytes(installer);
    return Results.Json(new
    {
        version = FileVersionInfo.GetVersionInfo(installer).FileVersion, url = "https://community-hub.example/downloads/ForeverCommunitySetup.exe",
        bytes = bytes.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), kind = "installer"
    });
});
app.MapGet("/downloads/{name}", (string name) =>
    name == Path.GetFileName(installer) && File.Exists(installer) ? Results.File(installer, "application/octet-stream") : Results.NotFound());
app.Run();

record SignIn(string Login, string Password);
