// Stand-in for the Shale server: its state in memory (users, organisations, sessions, projects,
// assets, versions, upload grants, stored files and notes), the seeding of that state from the
// seed file, and the JSON shapes the plug-in reads.

using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

public record User(string Id, string Name, string Email)
{
    // The first organisation (in seed order) the user is a member of: their own workspace.
    public string OrganisationId { get; set; } = "";
}

public record Organisation(string Id, string Name, List<User> Members);

public record Project(string Id, string Name, string OrganisationId, string Status, string DateCreated);

public class Asset
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public Project Project { get; init; } = null!;
    public string Status { get; set; } = "active";
    public string DateCreated { get; init; } = "";
    public string DateModified { get; set; } = "";
    public int Version { get; set; }
    public string Thumbnail { get; set; } = "";
}

public class AssetVersion
{
    public string Id { get; init; } = "";
    public Asset Asset { get; init; } = null!;
    public string DateCreated { get; init; } = "";
    // 0 until the version is complete.
    public int Number { get; set; }
    public string State => Number > 0 ? "complete" : "pending";
    public JsonObject Files { get; set; } = new();
    // Each embed as it was put, with the model asset that owns the version it names.
    public List<(Asset Model, JsonObject Entry)> Embeds { get; set; } = new();

    // Storage folder of the version's files: {organisation}/{project}/{asset}/{version}.
    public string Folder => $"{Asset.Project.OrganisationId}/{Asset.Project.Id}/{Asset.Id}/{Id}";
}

public class Note
{
    public string Id { get; init; } = "";
    public string AssetId { get; init; } = "";
    public JsonObject Data { get; init; } = new();
    public List<JsonObject> Replies { get; } = new();
}

public class ShaleStore
{
    public List<User> Users { get; } = new();
    public List<Organisation> Organisations { get; } = new();
    public List<Project> Projects { get; } = new();
    public List<Asset> Assets { get; } = new();
    public List<AssetVersion> Versions { get; } = new();
    public List<Note> Notes { get; } = new();
    public Dictionary<string, (string Challenge, User User)> Tickets { get; } = new();
    public Dictionary<string, User> Sessions { get; } = new();
    public Dictionary<string, DateTimeOffset> Grants { get; } = new();
    public Dictionary<string, byte[]> Files { get; } = new();
    public Dictionary<string, string> SignedLinks { get; } = new();

    public static string NewId() => Guid.NewGuid().ToString();

    /// <summary>32 random bytes, base64url: tickets, sessions, grants and signed links.</summary>
    public static string NewSecret()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The PKCE S256 challenge of a verifier: base64url(SHA-256(ASCII(verifier))).</summary>
    public static string Challenge(string verifier)
        => Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Fixed-width UTC time, so ordinal order is time order.</summary>
    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    public Asset AddAsset(string id, string name, string type, Project project)
    {
        var now = Now();
        var asset = new Asset { Id = id, Name = name, Type = type, Project = project, DateCreated = now, DateModified = now };
        Assets.Add(asset);
        return asset;
    }

    /// <summary>
    /// Keeps the files record, numbers the version after the asset's highest, makes it the asset's
    /// latest and takes the asset's thumbnail from it when it names one.
    /// </summary>
    public void Complete(AssetVersion version, JsonObject files)
    {
        var asset = version.Asset;
        version.Files = files;
        version.Number = Versions.Where(v => v.Asset == asset).Max(v => v.Number) + 1;
        asset.Version = version.Number;
        asset.DateModified = Now();
        var thumbnail = (string?)files["thumbnail"];
        if (!string.IsNullOrEmpty(thumbnail))
        {
            asset.Thumbnail = $"{version.Folder}/{thumbnail}";
        }
    }

    public JsonObject AddReply(Note note, User user, string body)
    {
        var reply = new JsonObject
        {
            ["id"] = NewId(),
            ["note_id"] = note.Id,
            ["user_id"] = user.Id,
            ["author_name"] = user.Name,
            ["body"] = body,
            ["date_created"] = Now(),
        };
        note.Replies.Add(reply);
        return reply;
    }

    public static JsonObject ProjectJson(Project project) => new()
    {
        ["id"] = project.Id,
        ["name"] = project.Name,
        ["organisation_id"] = project.OrganisationId,
        ["status"] = project.Status,
        ["date_created"] = project.DateCreated,
    };

    public static JsonObject AssetSummary(Asset asset) => new()
    {
        ["id"] = asset.Id,
        ["name"] = asset.Name,
        ["organisation_id"] = asset.Project.OrganisationId,
        ["project"] = new JsonObject { ["id"] = asset.Project.Id, ["name"] = asset.Project.Name },
        ["asset_type"] = asset.Type,
        ["status"] = asset.Status,
        ["date_created"] = asset.DateCreated,
        ["date_modified"] = asset.DateModified,
        ["version"] = asset.Version,
        ["thumbnail"] = asset.Thumbnail,
    };

    public static JsonObject AssetDetail(Asset asset) => new()
    {
        ["id"] = asset.Id,
        ["name"] = asset.Name,
        ["organisation_id"] = asset.Project.OrganisationId,
        ["project_id"] = asset.Project.Id,
        ["asset_type"] = asset.Type,
        ["status"] = asset.Status,
        ["date_created"] = asset.DateCreated,
        ["summary"] = AssetSummary(asset),
    };

    public static JsonObject VersionJson(AssetVersion version) => new()
    {
        ["id"] = version.Id,
        ["organisation_id"] = version.Asset.Project.OrganisationId,
        ["asset_id"] = version.Asset.Id,
        ["number"] = version.Number,
        ["state"] = version.State,
        ["files"] = version.Files.DeepClone(),
        ["date_created"] = version.DateCreated,
    };

    /// <summary>The embeds of a version, each with its model asset; an archived model is not live.</summary>
    public static JsonArray EmbedsJson(AssetVersion version) => new(version.Embeds.Select(embed =>
    {
        var entry = (JsonObject)embed.Entry.DeepClone();
        var model = AssetSummary(embed.Model);
        model["state"] = embed.Model.Status == "archived" ? "archived" : "live";
        entry["model"] = model;
        return (JsonNode)entry;
    }).ToArray());

    /// <summary>
    /// Seed: users; organisations with their members (by email) and projects; projects with
    /// assets; an asset may carry a first complete version ("version": its files record, "files":
    /// name -> "#rrggbb" for a small PNG of that colour or a JSON value written as given),
    /// "embeds" (names of model assets of the same project) and "notes" ("author"/"assignee" by
    /// email, "replies" of {author, body}; every other field is kept as given).
    /// </summary>
    public void Seed(JsonNode seed)
    {
        foreach (var user in seed["users"]!.AsArray())
        {
            Users.Add(new User(NewId(), (string)user!["name"]!, (string)user["email"]!));
        }
        User ByEmail(string email) => Users.First(user => user.Email == email);

        var seededVersions = new List<(AssetVersion Version, JsonNode Seed)>();
        foreach (var org in seed["organisations"]!.AsArray())
        {
            var organisation = new Organisation(NewId(), (string)org!["name"]!,
                org["members"]!.AsArray().Select(member => ByEmail((string)member!)).ToList());
            Organisations.Add(organisation);
            foreach (var member in organisation.Members.Where(member => member.OrganisationId == ""))
            {
                member.OrganisationId = organisation.Id;
            }

            foreach (var proj in org["projects"]?.AsArray() ?? new JsonArray())
            {
                var project = new Project(NewId(), (string)proj!["name"]!, organisation.Id, (string?)proj["status"] ?? "open", Now());
                Projects.Add(project);
                foreach (var seedAsset in proj["assets"]?.AsArray() ?? new JsonArray())
                {
                    var asset = AddAsset(NewId(), (string)seedAsset!["name"]!, (string)seedAsset["type"]!, project);
                    asset.Status = (string?)seedAsset["status"] ?? asset.Status;
                    if (seedAsset["version"] is JsonObject record)
                    {
                        var version = new AssetVersion { Id = NewId(), Asset = asset, DateCreated = Now() };
                        Versions.Add(version);
                        foreach (var (name, content) in seedAsset["files"]?.AsObject() ?? new JsonObject())
                        {
                            Files[$"{version.Folder}/{name}"] = content is JsonValue value && value.TryGetValue(out string? colour)
                                ? Png(colour)
                                : Encoding.UTF8.GetBytes(content!.ToJsonString());
                        }
                        Complete(version, (JsonObject)record.DeepClone());
                        seededVersions.Add((version, seedAsset));
                    }

                    foreach (var seedNote in seedAsset["notes"]?.AsArray() ?? new JsonArray())
                    {
                        var data = (JsonObject)seedNote!.DeepClone();
                        var note = new Note { Id = NewId(), AssetId = asset.Id, Data = data };
                        data.Remove("author");
                        data.Remove("assignee");
                        data.Remove("replies");
                        data["id"] = note.Id;
                        data["asset_id"] = asset.Id;
                        data["status"] = (string?)seedNote["status"] ?? "open";
                        data["date_created"] = Now();
                        if (seedNote["author"] is JsonNode author)
                        {
                            data["author_id"] = ByEmail((string)author!).Id;
                            data["author_name"] = ByEmail((string)author!).Name;
                        }
                        if (seedNote["assignee"] is JsonNode assignee)
                        {
                            data["assignee_id"] = ByEmail((string)assignee!).Id;
                        }
                        Notes.Add(note);
                        foreach (var reply in seedNote["replies"]?.AsArray() ?? new JsonArray())
                        {
                            AddReply(note, ByEmail((string)reply!["author"]!), (string)reply["body"]!);
                        }
                    }
                }
            }
        }

        // Embeds name model assets of the same project, linked through their latest version.
        foreach (var (version, seedAsset) in seededVersions)
        {
            foreach (var name in seedAsset["embeds"]?.AsArray() ?? new JsonArray())
            {
                var model = Assets.First(asset => asset.Project == version.Asset.Project && asset.Name == (string)name!);
                var modelVersion = Versions.First(v => v.Asset == model && v.Number == model.Version);
                version.Embeds.Add((model, new JsonObject { ["version_id"] = modelVersion.Id, ["name"] = model.Name }));
            }
        }
    }

    /// <summary>A 16x16 PNG of one colour ("#rrggbb"): RGB, 8 bits, unfiltered rows.</summary>
    public static byte[] Png(string colour)
    {
        const int Size = 16;
        var rgb = Convert.FromHexString(colour.TrimStart('#'));
        var rows = new byte[Size * (1 + Size * 3)];
        for (var i = 0; i < rows.Length; i++)
        {
            // Each row starts with its filter byte 0, then the pixels.
            var column = i % (1 + Size * 3);
            rows[i] = column == 0 ? (byte)0 : rgb[(column - 1) % 3];
        }

        var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal))
        {
            zlib.Write(rows);
        }

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, Size);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Size);
        header[8] = 8;
        header[9] = 2;
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", compressed.ToArray());
        WriteChunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        var chunk = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(chunk);
        // CRC-32 of the chunk type and data.
        var crc = 0xFFFFFFFFu;
        foreach (var b in chunk)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
            {
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
        }
        BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
        png.Write(number);
    }
}
