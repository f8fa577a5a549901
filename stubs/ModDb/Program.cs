/*
 * Stand-in for the game's mod database (Mod DB), which can't be had here: a plain HTTP server on
 * 127.0.0.1 that serves a folder of release archives, named id_version.zip as the patcher's
 * VSPT_SETUP_SOURCE folder is. It answers the two calls the add-on's update check and the patcher's
 * setup make:
 *   GET api/v2/mods/install-information?gv=<game version>&ids=<id>,<id>...
 *     { "data": { "<id>@<version>": { "fileUrl": "files/<name>", "fileName": "<name>" } } }, the newest
 *     release of each id whose modinfo.json names it (and, if it names a game version, no newer one);
 *     { "<id>": { "errorCode": 4041 } } for an id with none;
 *   GET files/<name>: that archive.
 * Run: ModDb <releases folder> [port]; it prints its address, which VSPT_MOD_DB takes.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length is < 1 or > 2 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("Usage: ModDb <folder of id_version.zip releases> [port]");
    return 2;
}

string releases = Path.GetFullPath(args[0]);
int port = args.Length == 2 ? int.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : FreePort();
using HttpListener listener = new();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Mod DB stand-in at http://127.0.0.1:{port}/ serving {releases}");

while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    _ = Task.Run(() => Answer(context));
}

void Answer(HttpListenerContext context)
{
    HttpListenerResponse response = context.Response;
    string path = context.Request.Url!.AbsolutePath.TrimStart('/');
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery}");
    try
    {
        if (path == "api/v2/mods/install-information")
        {
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(Install(context.Request.QueryString["gv"] ?? "",
                (context.Request.QueryString["ids"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
            response.ContentType = "application/json";
            response.OutputStream.Write(body);
        }
        else if (path.StartsWith("files/", StringComparison.Ordinal)
            && Path.Combine(releases, Path.GetFileName(Uri.UnescapeDataString(path[6..]))) is var file && File.Exists(file))
        {
            response.ContentType = "application/zip";
            response.ContentLength64 = new FileInfo(file).Length;
            using FileStream stream = File.OpenRead(file);
            stream.CopyTo(response.OutputStream);
        }
        else response.StatusCode = 404;
    }
    catch (Exception e) when (e is IOException or HttpListenerException or InvalidDataException or JsonException)
    {
        Console.Error.WriteLine(e.Message);
        response.StatusCode = 500;
    }
    finally { response.Close(); }
}

// The newest release of each id for the game version, as the Mod DB's install information.
JsonObject Install(string gameVersion, string[] ids)
{
    JsonObject data = new();
    foreach (string id in ids)
    {
        var newest = Directory.GetFiles(releases, "*.zip")
            .Select(zip => (File: zip, Info: ModInfo(zip)))
            .Where(r => r.Info is { } info && string.Equals(info.Id, id, StringComparison.OrdinalIgnoreCase)
                && Fits(info.Game, gameVersion))
            .Select(r => (r.File, Version: r.Info!.Value.Version))
            .OrderByDescending(r => Version.TryParse(r.Version.Split('-', '+')[0], out Version? v) ? v : new Version())
            .FirstOrDefault();
        if (newest.File is null) { data[id] = new JsonObject { ["errorCode"] = 4041 }; continue; }
        string name = Path.GetFileName(newest.File);
        data[id + "@" + newest.Version] = new JsonObject { ["fileUrl"] = "files/" + Uri.EscapeDataString(name), ["fileName"] = name };
    }
    return new JsonObject { ["data"] = data };
}

// A release's mod id, version and the game version it names, from its modinfo.json.
static (string Id, string Version, string? Game)? ModInfo(string zip)
{
    try
    {
        using ZipArchive archive = ZipFile.OpenRead(zip);
        using Stream? json = archive.GetEntry("modinfo.json")?.Open();
        if (json is null) return null;
        JsonNode? info = JsonNode.Parse(json, null, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        return info?["modid"]?.GetValue<string>() is { } id
            ? (id, info["version"]?.GetValue<string>() ?? "0.0.0", info["dependencies"]?["game"]?.GetValue<string>())
            : null;
    }
    catch (Exception e) when (e is IOException or InvalidDataException or JsonException or InvalidOperationException) { return null; }
}

// A release names the least game version it needs, or none.
static bool Fits(string? needs, string gameVersion) =>
    !Version.TryParse(needs, out Version? least) || !Version.TryParse(gameVersion, out Version? game) || game >= least;

static int FreePort()
{
    var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    int free = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
    return free;
}
