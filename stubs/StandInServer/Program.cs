// Stand-in for the product's servers, for running and testing on this machine: the trans token
// service, secret discovery and tenant credentials (under /tenant/, the BU setting), a plain sign-in
// stand-in (OpenID Connect discovery with a client-credentials token endpoint), the log intake and
// an IP echo. Tenants come from standin.json (or any configuration source); tokens are random and
// expire. Start: dotnet run --project stubs/StandInServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Meltelix.Core.Infrastructure.Security;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "standin.json"), optional: true);
builder.Configuration.AddCommandLine(args);
var app = builder.Build();

var lifetime = TimeSpan.FromSeconds(app.Configuration.GetValue("TokenLifetimeSeconds", 3600));
var tenants = app.Configuration.GetSection("Tenants").Get<List<Tenant>>() ?? new();
var transTokens = new ConcurrentDictionary<string, DateTime>();
var secretCodes = new ConcurrentDictionary<string, string>();
var logs = new ConcurrentQueue<string>();
string? latestTransToken = null;

static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

Tenant? FindTenant(Guid tid, int pid, Guid eid, string mid) =>
    tenants.FirstOrDefault(t => t.Tid == tid && t.Pid == pid && t.Eid == eid && t.Mid == mid);

string Credential(Tenant tenant, string password) => JsonSerializer.Serialize(new
{
    tenant.TenantName, tenant.ProductName, tenant.ClientId, tenant.ClientSecret
}).SimpleEncryptWithPassword(password);

app.MapPost("/trans/token", () =>
{
    var token = NewToken();
    transTokens[token] = DateTime.UtcNow + lifetime;
    latestTransToken = token;
    return Results.Json(new { token });
});

// The secret code of a device, handed out once and kept.
app.MapGet("/tenant/secret/discover/{tid:guid}/{pid:int}/{eid:guid}/{mid}", (Guid tid, int pid, Guid eid, string mid) =>
    FindTenant(tid, pid, eid, mid) is null
        ? Results.NotFound()
        : Results.Json(secretCodes.GetOrAdd($"{tid}/{pid}/{eid}/{mid}", _ => NewToken())));

// The tenant credential encrypted with the device's discovered secret code.
app.MapGet("/tenant/integration/accessToken/{tid:guid}/{pid:int}/{eid:guid}/{mid}", (Guid tid, int pid, Guid eid, string mid) =>
    FindTenant(tid, pid, eid, mid) is not { } tenant || !secretCodes.TryGetValue($"{tid}/{pid}/{eid}/{mid}", out var secretCode)
        ? Results.BadRequest()
        : Results.Json(Credential(tenant, secretCode)));

// The tenant credential encrypted with the trans token handed out last, while it is valid.
app.MapGet("/tenant/{tid:guid}/{pid:int}/{eid:guid}/{mid}", (Guid tid, int pid, Guid eid, string mid) =>
{
    if (FindTenant(tid, pid, eid, mid) is not { } tenant) return Results.NotFound();
    if (latestTransToken is not { } token || transTokens[token] < DateTime.UtcNow) return Results.Unauthorized();
    return Results.Json(Credential(tenant, token));
});

app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
{
    var issuer = $"{request.Scheme}://{request.Host}";
    return Results.Json(new Dictionary<string, object>
    {
        ["issuer"] = issuer,
        ["token_endpoint"] = $"{issuer}/connect/token",
        ["jwks_uri"] = $"{issuer}/.well-known/jwks",
        ["grant_types_supported"] = new[] { "client_credentials" }
    });
});

app.MapGet("/.well-known/jwks", () => Results.Json(new { keys = Array.Empty<object>() }));

// Client credentials from the form or from a Basic Authorization header.
app.MapPost("/connect/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string? clientId = form["client_id"], clientSecret = form["client_secret"];
    var authorization = request.Headers.Authorization.ToString();
    if (authorization.StartsWith("Basic "))
    {
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])).Split(':', 2);
        clientId = Uri.UnescapeDataString(pair[0]);
        clientSecret = Uri.UnescapeDataString(pair[1]);
    }

    if (form["grant_type"] != "client_credentials")
        return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
    if (!tenants.Any(t => t.ClientId == clientId && t.ClientSecret == clientSecret))
        return Results.Json(new { error = "invalid_client" }, statusCode: 400);

    return Results.Json(new { access_token = NewToken(), token_type = "Bearer", expires_in = (int)lifetime.TotalSeconds });
});

app.MapPost("/Global/Log", async (HttpRequest request) =>
{
    logs.Enqueue(await new StreamReader(request.Body).ReadToEndAsync());
    return Results.Ok();
});

app.MapGet("/Global/Log", () => Results.Json(logs.ToArray()));

app.MapGet("/ip", (HttpContext context) => context.Connection.RemoteIpAddress?.MapToIPv4().ToString());

app.Run();

record Tenant(Guid Tid, int Pid, Guid Eid, string Mid, string TenantName, string ProductName, string ClientId, string ClientSecret);
