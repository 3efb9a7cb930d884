// Stand-in for the cloud server that the client (003) and the sync service (002) talk to: it issues
// API keys, hands out OID lists, takes the synced counters and sends back queued operations.
// Usage: Server STATE_DIR CERT_PEM KEY_PEM. What a tester sets up and what arrives both live in
// STATE_DIR (the README lists the files); every request is appended to requests.jsonl.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: Server STATE_DIR CERT_PEM KEY_PEM");
    return 2;
}
var stateDir = Path.GetFullPath(args[0]);
Directory.CreateDirectory(stateDir);
var certificate = X509Certificate2.CreateFromPemFile(args[1], args[2]);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 443, l => l.UseHttps(certificate)));
var app = builder.Build();

var gate = new object();
string StatePath(string name) => Path.Combine(stateDir, name);

JsonNode? ReadState(string name)
{
    var path = StatePath(name);
    return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null;
}

// Reads the body as JSON (null when empty or not JSON), checks the key unless the route needs none,
// runs the handler and appends one line per request to requests.jsonl.
async Task<IResult> Handle(HttpContext ctx, bool needsKey, Func<JsonNode?, JsonObject?, IResult> handler)
{
    var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    JsonNode? body = null;
    try { if (text.Length > 0) body = JsonNode.Parse(text); } catch (JsonException) { }
    var key = ctx.Request.Headers["X-Api-Key"].FirstOrDefault();
    lock (gate)
    {
        IResult result;
        var account = key is null ? null : ReadState("keys.json")?[key] as JsonObject;
        if (needsKey && account is null)
            result = Results.StatusCode(401);
        else if (needsKey && account!["disabled"]?.GetValue<bool>() == true)
            result = Results.StatusCode(403);
        else
            result = handler(body, account);
        var line = new JsonObject
        {
            ["time"] = DateTime.UtcNow.ToString("o"),
            ["method"] = ctx.Request.Method,
            ["route"] = ctx.Request.Path.Value,
            ["key"] = key,
            ["agentHost"] = ctx.Request.Headers["X-Agent-Host"].FirstOrDefault(),
            ["status"] = (result as IStatusCodeHttpResult)?.StatusCode ?? 200,
            ["body"] = body ?? (text.Length > 0 ? JsonValue.Create(text) : null)
        };
        File.AppendAllText(StatePath("requests.jsonl"), line.ToJsonString() + "\n");
        return result;
    }
}

Func<HttpContext, Task<IResult>> Route(bool needsKey, Func<JsonNode?, JsonObject?, IResult> handler) =>
    ctx => Handle(ctx, needsKey, handler);

app.MapPost("/api/agent/register", Route(false, (body, _) =>
{
    string? tenant;
    var invite = body?["inviteCode"]?.GetValue<string>();
    var customer = body?["customerCode"]?.GetValue<string>();
    if (invite is not null)
    {
        tenant = ReadState("invites.json")?[invite]?.GetValue<string>();
        if (tenant is null) return Results.Text("Unknown invite code.", statusCode: 400);
    }
    else if (customer is not null)
    {
        var listed = ReadState("customers.json")?.AsArray().Any(c => c?.GetValue<string>() == customer) == true;
        if (!listed) return Results.Text("Unknown customer code.", statusCode: 400);
        tenant = body?["tenant"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(tenant)) return Results.Text("A tenant name is required.", statusCode: 400);
    }
    else
        return Results.Text("An invite code or a customer code is required.", statusCode: 400);

    var apiKey = "ak_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    var keys = ReadState("keys.json") as JsonObject ?? new JsonObject();
    keys[apiKey] = new JsonObject { ["tenant"] = tenant };
    File.WriteAllText(StatePath("keys.json"), keys.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    return Results.Json(new JsonObject { ["apiKey"] = apiKey, ["tenant"] = tenant });
}));

app.MapGet("/api/agent/me", Route(true, (_, account) =>
    Results.Json(new JsonObject { ["tenant"] = account!["tenant"]?.DeepClone() })));

// Entries of oids.json are keyed by model, or by ip for a device without a model.
app.MapPost("/api/agent/oids", Route(true, (body, _) =>
{
    var map = ReadState("oids.json");
    var states = new JsonObject();
    foreach (var device in body?["devices"] as JsonArray ?? new JsonArray())
    {
        var name = device?["model"]?.GetValue<string>() ?? device?["ip"]?.GetValue<string>();
        if (name is not null && map?[name] is JsonNode oids)
            states[name] = new JsonObject { ["oids"] = oids.DeepClone() };
    }
    return Results.Json(new JsonObject { ["states"] = states });
}));

// operations.json is sent with the next sync only, then deleted.
app.MapPost("/api/agent/sync", Route(true, (body, _) =>
{
    var operations = ReadState("operations.json") ?? new JsonObject();
    File.Delete(StatePath("operations.json"));
    return Results.Json(new JsonObject
    {
        ["enrolled"] = (body?["devices"] as JsonArray)?.Count ?? 0,
        ["histories"] = ReadState("histories.json") ?? new JsonArray(),
        ["operations"] = operations
    });
}));

app.MapPost("/api/agent/device", Route(true, (_, _) => Results.Ok()));
app.MapPost("/api/agent/event", Route(true, (_, _) => Results.Ok()));

app.MapGet("/api/agent/catalog", Route(true, (_, _) =>
    ReadState("catalog.json") is JsonNode items
        ? Results.Json(new JsonObject { ["items"] = items })
        : Results.NotFound()));

app.MapGet("/api/agent/update", Route(true, (_, _) =>
    File.Exists(StatePath("update.msi"))
        ? Results.Bytes(File.ReadAllBytes(StatePath("update.msi")), "application/octet-stream")
        : Results.NotFound()));

app.Run();
return 0;
