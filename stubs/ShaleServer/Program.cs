// Stand-in for the Shale server, the cloud service the plug-in talks to. Its state lives in memory
// (ShaleStore.cs), seeded at start from a JSON file, and it answers the endpoints the plug-in
// calls: sign-in (a plain stand-in of the web login), projects, assets, versions with their upload
// grants and embeds, storage and notes. Listens on 127.0.0.1 only:
//
//   dotnet run --project stubs/ShaleServer -- http://127.0.0.1:5080 stubs/shale-seed.json
//
// SHALE_GRANT_SECONDS sets the lifetime of an upload grant (default 3600). SHALE_STORAGE_SIGNED=1
// makes storage answer {"url"} with a signed link instead of the bytes.

using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var listenPort = new Uri(args[0]).Port;
var store = new ShaleStore();
store.Seed(JsonNode.Parse(File.ReadAllText(args[1]))!);
var grantLifetime = TimeSpan.FromSeconds(int.Parse(Environment.GetEnvironmentVariable("SHALE_GRANT_SECONDS") ?? "3600"));
var signedStorage = Environment.GetEnvironmentVariable("SHALE_STORAGE_SIGNED") == "1";

var builder = WebApplication.CreateBuilder();
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, listenPort);
    // An upload form is as large as the file it carries (a video, a model): no size cap.
    kestrel.Limits.MaxRequestBodySize = null;
});
builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(form => form.MultipartBodyLengthLimit = long.MaxValue);
var app = builder.Build();

// One request at a time, so the handlers share the store without locks.
var gate = new SemaphoreSlim(1);
app.Use(async (context, next) =>
{
    await gate.WaitAsync();
    try
    {
        // Every /shale and /storage call needs a live session, sent as the whole Authorization
        // value; only the two sign-in steps come before there is one.
        var path = context.Request.Path.Value ?? "";
        if ((path.StartsWith("/shale/") || path.StartsWith("/storage/")) && !path.StartsWith("/shale/auth/plugin_"))
        {
            if (!store.Sessions.TryGetValue(context.Request.Headers.Authorization.ToString(), out var user))
            {
                context.Response.StatusCode = 401;
                return;
            }
            context.Items["user"] = user;
        }
        await next();
    }
    finally
    {
        gate.Release();
    }
});

// ---- sign-in ----

// The web login signs in the seed's first user at once and sends the browser back to the
// plug-in's loopback listener with a new ticket bound to the challenge.
app.MapGet("/shale/auth/plugin_login", (int port, string challenge, string state) =>
{
    var ticket = ShaleStore.NewSecret();
    store.Tickets[ticket] = (challenge, store.Users[0]);
    return Results.Redirect($"http://127.0.0.1:{port}/?code={ticket}&state={Uri.EscapeDataString(state)}");
});

// A ticket is spent by its first redeem; only the verifier of its challenge gets a session.
app.MapPost("/shale/auth/plugin_token", (JsonObject body) =>
{
    if (!store.Tickets.Remove((string?)body["code"] ?? "", out var ticket) ||
        ShaleStore.Challenge((string?)body["code_verifier"] ?? "") != ticket.Challenge)
    {
        return Json(new JsonObject { ["error"] = "invalid_grant" }, 400);
    }
    var sessionId = ShaleStore.NewSecret();
    store.Sessions[sessionId] = ticket.User;
    return Json(new JsonObject { ["session_id"] = sessionId });
});

app.MapGet("/shale/me", (HttpContext context) =>
{
    var user = (User)context.Items["user"]!;
    return Json(new JsonObject
    {
        ["user"] = new JsonObject { ["id"] = user.Id, ["organisation_id"] = user.OrganisationId, ["name"] = user.Name, ["email"] = user.Email },
        ["organisations"] = new JsonArray(store.Organisations.Where(org => org.Members.Contains(user))
            .Select(org => (JsonNode)new JsonObject { ["id"] = org.Id, ["name"] = org.Name }).ToArray()),
    });
});

app.MapPost("/shale/auth/logout", (HttpContext context) =>
{
    store.Sessions.Remove(context.Request.Headers.Authorization.ToString());
    return Results.NoContent();
});

// ---- projects and assets ----

app.MapGet("/shale/organisations/{organisationId}/projects", (string organisationId, string? status, HttpRequest request) =>
    Page(store.Projects.Where(p => p.OrganisationId == organisationId && (status is null || p.Status == status)),
        p => p.Id, ShaleStore.ProjectJson, request));

app.MapPost("/shale/organisations/{organisationId}/projects", (string organisationId, JsonObject body) =>
{
    var id = (string?)body["id"] ?? ShaleStore.NewId();
    if (store.Projects.Any(p => p.Id == id))
    {
        return Results.Conflict();
    }
    var project = new Project(id, (string?)body["name"] ?? "", organisationId, "open", ShaleStore.Now());
    store.Projects.Add(project);
    return Json(ShaleStore.ProjectJson(project), 201);
});

app.MapGet("/shale/projects/{projectId}", (string projectId) =>
    store.Projects.FirstOrDefault(p => p.Id == projectId) is { } project ? Json(ShaleStore.ProjectJson(project)) : Results.NotFound());

// Archived assets are listed too, with their status; `type` may repeat.
app.MapGet("/shale/projects/{projectId}/assets", (string projectId, string[] type, HttpRequest request) =>
    Page(store.Assets.Where(a => a.Project.Id == projectId && (type.Length == 0 || type.Contains(a.Type))),
        a => a.Id, ShaleStore.AssetSummary, request));

app.MapPost("/shale/projects/{projectId}/assets", (string projectId, JsonObject body) =>
{
    var project = store.Projects.FirstOrDefault(p => p.Id == projectId);
    if (project is null)
    {
        return Results.NotFound();
    }
    var id = (string?)body["id"] ?? ShaleStore.NewId();
    if (store.Assets.Any(a => a.Id == id))
    {
        return Results.Conflict();
    }
    var asset = store.AddAsset(id, (string?)body["name"] ?? "", (string?)body["type"] ?? "", project);
    return Json(ShaleStore.AssetDetail(asset), 201);
});

app.MapGet("/shale/assets/{assetId}", (string assetId) =>
    store.Assets.FirstOrDefault(a => a.Id == assetId) is { } asset ? Json(ShaleStore.AssetDetail(asset)) : Results.NotFound());

// ---- versions ----

app.MapGet("/shale/assets/{assetId}/versions", (string assetId, string? state, HttpRequest request) =>
    Page(store.Versions.Where(v => v.Asset.Id == assetId && (state is null || v.State == state))
        .OrderBy(v => v.Number), v => v.Id, ShaleStore.VersionJson, request));

app.MapPost("/shale/assets/{assetId}/versions", (string assetId, JsonObject body, HttpRequest request) =>
{
    var asset = store.Assets.FirstOrDefault(a => a.Id == assetId);
    if (asset is null)
    {
        return Results.NotFound();
    }
    var id = (string?)body["id"] ?? ShaleStore.NewId();
    if (store.Versions.Any(v => v.Id == id))
    {
        return Results.Conflict();
    }
    var version = new AssetVersion { Id = id, Asset = asset, DateCreated = ShaleStore.Now() };
    store.Versions.Add(version);
    return Json(new JsonObject { ["version"] = ShaleStore.VersionJson(version), ["upload"] = Grant(version, request) }, 201);
});

app.MapGet("/shale/assets/{assetId}/versions/{versionId}", (string assetId, string versionId) =>
    FindVersion(assetId, versionId) is { } version ? Json(ShaleStore.VersionJson(version)) : Results.NotFound());

app.MapPost("/shale/assets/{assetId}/versions/{versionId}/uploads", (string assetId, string versionId, HttpRequest request) =>
    FindVersion(assetId, versionId) is { } version ? Json(Grant(version, request)) : Results.NotFound());

// The body is the files record, {"files": {kind, file or manifest, thumbnail, hash}}.
app.MapPost("/shale/assets/{assetId}/versions/{versionId}/complete", (string assetId, string versionId, JsonObject body) =>
{
    var version = FindVersion(assetId, versionId);
    if (version is null)
    {
        return Results.NotFound();
    }
    if (version.Number > 0)
    {
        return Results.Conflict();
    }
    store.Complete(version, body["files"]?.DeepClone() as JsonObject ?? new JsonObject());
    return Json(ShaleStore.VersionJson(version));
});

// The body is {"embeds": [{version_id, ...}]}; each embed is kept with the asset owning the
// version it names (unknown versions are left out) and answered as in the get.
app.MapPut("/shale/assets/{assetId}/versions/{versionId}/embeds", (string assetId, string versionId, JsonObject body) =>
{
    var version = FindVersion(assetId, versionId);
    if (version is null)
    {
        return Results.NotFound();
    }
    version.Embeds = (body["embeds"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
        .Select(entry => (Model: store.Versions.FirstOrDefault(v => v.Id == (string?)entry["version_id"])?.Asset, Entry: (JsonObject)entry.DeepClone()))
        .Where(embed => embed.Model is not null)
        .Select(embed => (embed.Model!, embed.Entry))
        .ToList();
    return Json(ShaleStore.EmbedsJson(version));
});

app.MapGet("/shale/assets/{assetId}/versions/{versionId}/embeds", (string assetId, string versionId) =>
    FindVersion(assetId, versionId) is { } version ? Json(ShaleStore.EmbedsJson(version)) : Results.NotFound());

// The grant's url: an S3-style POST form (no session) whose file lands at the form's key, with
// ${filename} replaced by the file part's name. An expired grant is refused with 403.
app.MapPost("/upload/{grantId}", async (string grantId, HttpRequest request) =>
{
    if (!store.Grants.TryGetValue(grantId, out var expiresAt))
    {
        return Results.NotFound();
    }
    if (DateTimeOffset.UtcNow >= expiresAt)
    {
        return Results.StatusCode(403);
    }
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    if (file is null)
    {
        return Results.BadRequest();
    }
    using var bytes = new MemoryStream();
    await file.CopyToAsync(bytes);
    store.Files[form["key"].ToString().Replace("${filename}", file.FileName)] = bytes.ToArray();
    return Results.NoContent();
});

// ---- storage ----

app.MapGet("/storage/{**path}", (string path, HttpRequest request) =>
{
    if (!store.Files.TryGetValue(path, out var bytes))
    {
        return Results.NotFound();
    }
    if (!signedStorage)
    {
        return Results.Bytes(bytes, "application/octet-stream");
    }
    var link = ShaleStore.NewSecret();
    store.SignedLinks[link] = path;
    return Json(new JsonObject { ["url"] = $"{request.Scheme}://{request.Host}/signed/{link}" });
});

app.MapGet("/signed/{link}", (string link) =>
    store.SignedLinks.TryGetValue(link, out var path) ? Results.Bytes(store.Files[path], "application/octet-stream") : Results.NotFound());

// ---- notes ----

app.MapGet("/shale/assets/{assetId}/notes", (string assetId, HttpRequest request) =>
    Page(store.Notes.Where(n => n.AssetId == assetId), n => n.Id, n => n.Data.DeepClone(), request));

app.MapGet("/shale/notes/{noteId}/replies", (string noteId, HttpRequest request) =>
    store.Notes.FirstOrDefault(n => n.Id == noteId) is { } note
        ? Page(note.Replies, r => (string)r["id"]!, r => r.DeepClone(), request)
        : Results.NotFound());

app.MapPost("/shale/notes/{noteId}/replies", (string noteId, JsonObject body, HttpContext context) =>
    store.Notes.FirstOrDefault(n => n.Id == noteId) is { } note
        ? Json(store.AddReply(note, (User)context.Items["user"]!, (string?)body["body"] ?? "").DeepClone(), 201)
        : Results.NotFound());

// The body is {"status": "resolved" | "open" | ...}; answers the note.
app.MapPatch("/shale/notes/{noteId}", (string noteId, JsonObject body) =>
{
    var note = store.Notes.FirstOrDefault(n => n.Id == noteId);
    if (note is null)
    {
        return Results.NotFound();
    }
    note.Data["status"] = (string?)body["status"];
    return Json(note.Data.DeepClone());
});

app.Run();

AssetVersion? FindVersion(string assetId, string versionId)
    => store.Versions.FirstOrDefault(v => v.Id == versionId && v.Asset.Id == assetId);

// A new upload grant for a version: {url, expires_at, fields}.
JsonObject Grant(AssetVersion version, HttpRequest request)
{
    var grantId = ShaleStore.NewSecret();
    var expiresAt = DateTimeOffset.UtcNow + grantLifetime;
    store.Grants[grantId] = expiresAt;
    return new JsonObject
    {
        ["url"] = $"{request.Scheme}://{request.Host}/upload/{grantId}",
        ["expires_at"] = expiresAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
        ["fields"] = new JsonObject { ["key"] = version.Folder + "/${filename}" },
    };
}

// One page of a list: `limit` rows (100 by default) after the row whose id is `after`,
// answered as {items, next}; next is the last row's id while rows remain.
IResult Page<T>(IEnumerable<T> rows, Func<T, string> id, Func<T, JsonNode> json, HttpRequest request)
{
    var all = rows.ToList();
    var limit = int.TryParse(request.Query["limit"], out var value) && value > 0 ? value : 100;
    var after = request.Query["after"].ToString();
    var start = after == "" ? 0 : all.FindIndex(row => id(row) == after) + 1;
    var page = all.Skip(start).Take(limit).ToList();
    return Json(new JsonObject
    {
        ["items"] = new JsonArray(page.Select(json).ToArray()),
        ["next"] = start + page.Count < all.Count ? id(page[^1]) : null,
    });
}

static IResult Json(JsonNode node, int status = 200)
    => Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8, status);
